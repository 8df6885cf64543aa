/*
 * Hosts the support server's ticket page in a WebView2 and keeps the app alive in the system tray.
 * Initialisation runs asynchronously: once the browser engine is ready, it registers a script shim
 * and a navigation hook, then navigates to the ticket URL. Each navigation decides whether the
 * page may see the JsBridge host object. Each successful load hides the loading overlay and
 * injects diagnostics and a remote-access toolbar into the page. A delayed update check and the
 * bridge's public methods call back into the form, and are marshalled onto the UI thread where
 * they touch controls.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GalteZa
{
    /// <summary>
    /// Fixed-size, right-to-left main window that owns the WebView, the tray icon and the loading
    /// overlay; closing it by the user only hides it to the tray.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Shared settings; window position and company name are read and written here, and the
        /// ticket URL is rebuilt from it.
        /// </summary>
        private readonly Config    _cfg;
        private readonly SystemInfo _si;

        /// <summary>
        /// These are assigned in BuildUi/InitWebViewAsync rather than the constructor body; _bridge
        /// stays null if WebView2 fails to initialise.
        /// </summary>
        private WebView2       _webView = null!;
        private JsBridge       _bridge  = null!;
        private NotifyIcon     _trayIcon = null!;
        private ContextMenuStrip _trayMenu = null!;

        // loading overlay
        private Panel  _loadOverlay = null!;
        private Label  _loadLabel   = null!;
        private Button _retryBtn    = null!;

        /// <summary>
        /// Set only by ExitApp so OnFormClosing lets a real close through instead of hiding to the
        /// tray.
        /// </summary>
        private bool _realClose  = false;
        /// <summary>
        /// Last URL navigated to; reused by the retry button and F5, and empty until
        /// InitWebViewAsync succeeds.
        /// </summary>
        private string _currentUrl = "";
        // The newer version CheckUpdateAsync found; null while none is known.
        private VersionInfo? _update;

        /// <summary>
        /// True only while the page's origin is the server's; the bridge's calls, which arrive off
        /// the UI thread, read this instead of the WebView.
        /// </summary>
        public bool PageTrusted { get; private set; }

        public MainForm(Config cfg, SystemInfo si)
        {
            _cfg = cfg;
            _si  = si;
            // The diagnostics event may fire from a background collector, so the re-injection is
            // posted to the UI thread; the guard avoids BeginInvoke before a handle exists or
            // after disposal.
            _si.NetDiagReady += () => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(InjectDiagData)); };
            BuildUi();
        }

        // ── UI setup ───────────────────────────────────────────────────────────
        private void BuildUi()
        {
            Text          = $"ObneTra Support Client — ثبت تیکت | {_cfg.CompanyName}";
            // Equal size, minimum and maximum pin the window to 1010×750, so the page layout and
            // the overlay positions never need to adapt.
            Size          = new Size(1010, 750);
            MinimumSize   = new Size(1010, 750);
            MaximumSize   = new Size(1010, 750);
            MaximizeBox   = false;
            RightToLeft   = RightToLeft.Yes;
            Icon          = LoadAppIcon();

            // A negative coordinate means no position has been saved yet; for example, WindowX =
            // -1 falls through to centring on screen.
            if (_cfg.WindowX >= 0 && _cfg.WindowY >= 0)
            {
                StartPosition = FormStartPosition.Manual;
                Location      = new Point(_cfg.WindowX, _cfg.WindowY);
            }
            else
            {
                StartPosition = FormStartPosition.CenterScreen;
            }

            // WebView2
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            _webView.NavigationCompleted += OnNavigationCompleted;
            // Fire-and-forget: the constructor returns before the engine is ready, which is why
            // later code checks CoreWebView2 for null.
            _ = InitWebViewAsync();

            // Loading overlay (shown until page loads)
            BuildLoadOverlay();

            // System tray
            BuildTray();

            FormClosing += OnFormClosing;
        }

        private void BuildLoadOverlay()
        {
            _loadLabel = new Label
            {
                Text      = "در حال اتصال به سرور...",
                Font      = AppFont.Get(11f),
                ForeColor = Color.FromArgb(148, 163, 184),
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize  = false,
                RightToLeft = RightToLeft.Yes,
            };
            _retryBtn = new Button
            {
                Text      = "تلاش مجدد",
                Font      = AppFont.Get(10f, FontStyle.Bold),
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size      = new Size(130, 38),
                Cursor    = Cursors.Hand,
                Visible   = false,
            };
            _retryBtn.FlatAppearance.BorderSize = 0;
            // Retry only re-navigates when a URL was ever built; if initialisation failed, it just
            // shows the loading text again.
            _retryBtn.Click += (s, e) =>
            {
                ShowLoading();
                if (!string.IsNullOrEmpty(_currentUrl))
                    _webView.CoreWebView2?.Navigate(_currentUrl);
            };

            _loadOverlay = new Panel
            {
                Dock      = DockStyle.Fill,
                BackColor = Color.FromArgb(15, 23, 42),
            };
            _loadOverlay.Controls.Add(_loadLabel);
            _loadOverlay.Controls.Add(_retryBtn);
            // Centres the label just above the middle and the button at the middle; for a 1000×700
            // client area, the label spans y 290–340 and the button sits at (435, 350).
            _loadOverlay.Resize += (s, e) =>
            {
                int w = _loadOverlay.ClientSize.Width, h = _loadOverlay.ClientSize.Height;
                _loadLabel.SetBounds(0, h / 2 - 60, w, 50);
                _retryBtn.Location = new Point((w - _retryBtn.Width) / 2, h / 2);
            };
            Controls.Add(_loadOverlay);
            // The WebView was added first, so the overlay must be raised above it in z-order to
            // cover the page until loading completes.
            _loadOverlay.BringToFront();
        }

        /// <summary>
        /// Hides the retry button so a new attempt cannot be started while one is already in
        /// progress.
        /// </summary>
        private void ShowLoading(string msg = "در حال اتصال به سرور...")
        {
            _loadLabel.Text    = msg;
            _retryBtn.Visible  = false;
            _loadOverlay.Visible = true;
            _loadOverlay.BringToFront();
        }

        private void ShowError()
        {
            _loadLabel.Text      = "⚠  سرور در دسترس نیست\r\n\r\nاتصال اینترنت یا VPN را بررسی کنید";
            _retryBtn.Visible    = true;
            _loadOverlay.Visible = true;
            _loadOverlay.BringToFront();
        }

        private void HideOverlay() => _loadOverlay.Visible = false;

        // ── WebView2 init ──────────────────────────────────────────────────────
        private async Task InitWebViewAsync()
        {
            try
            {
                // On failure, a message is shown and the method returns, leaving no bridge, no
                // navigation hook and no update check for this session.
                await _webView.EnsureCoreWebView2Async();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"خطا در راه‌اندازی WebView2:\n\n{ex.Message}\n\nلطفاً مطمئن شوید Microsoft WebView2 Runtime نصب است.",
                    "خطای WebView2", MessageBoxButtons.OK, MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                return;
            }

            // Expose JsBridge COM object as "qualefenBridge" to pages of the support server
            _bridge = new JsBridge(_cfg, _si, this);
            // Hooked before the first Navigate, so even the first page gets its trust decision
            // before its scripts run.
            _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;

            // Polyfill window.pywebview.api — before any page JS runs
            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                @"(function(){
  var api={
    open_settings:function(){try{chrome.webview.hostObjects.sync.qualefenBridge.open_settings();}catch(e){}},
    show_notification:function(t,b){try{chrome.webview.hostObjects.sync.qualefenBridge.show_notification(t,b);}catch(e){}}
  };
  window.qualefenBridge=api;
  window.pywebview={api:api};
})();");

            var settings = _webView.CoreWebView2.Settings;
            // Turning off context menus, dev tools and the status bar keeps the page looking like
            // part of the app.
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled             = false;
            settings.IsStatusBarEnabled             = false;

            // Stored so that retry and F5 reload exactly this URL until settings change it.
            _currentUrl = ApiClient.BuildTicketUrl(_cfg, _si);
            _webView.CoreWebView2.Navigate(_currentUrl);

            // update check — 5 s after first load
            _ = Task.Delay(5000).ContinueWith(_ => CheckUpdateAsync());
        }

        /// <summary>
        /// Decides trust before the new document starts: the host object is added for server-origin
        /// pages and removed for any other, and PageTrusted mirrors that choice for the bridge;
        /// exceptions are swallowed so navigation is never blocked.
        /// </summary>
        private void OnNavigationStarting(object? s, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                PageTrusted = IsServerUri(e.Uri);
                if (PageTrusted)
                    _webView.CoreWebView2.AddHostObjectToScript("qualefenBridge", _bridge);
                else
                    _webView.CoreWebView2.RemoveHostObjectFromScript("qualefenBridge");
            }
            catch { }
        }

        /// <summary>
        /// Compares only scheme, host and port, case-insensitively, so paths and query strings do
        /// not matter; an unparsable target or server base yields false.
        /// </summary>
        private static bool IsServerUri(string uri)
        {
            return Uri.TryCreate(uri, UriKind.Absolute, out var target)
                && Uri.TryCreate(ApiClient.ServerBase, UriKind.Absolute, out var server)
                && Uri.Compare(target, server, UriComponents.SchemeAndServer,
                               UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Pages with about: or data: sources are ignored, so the overlay state is left as it was;
        /// a failed load shows the error with the retry button, and a successful one reveals the
        /// page and injects content.
        /// </summary>
        private void OnNavigationCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e)
        {
            var src = _webView.CoreWebView2?.Source ?? "";
            if (src.StartsWith("about:") || src.StartsWith("data:")) return;
            if (!e.IsSuccess) { ShowError(); return; }
            HideOverlay();
            InjectDiagData();
            InjectRemoteAccessBar();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled only once the engine exists; returning true stops F5 from also reaching the
            // WebView's own reload.
            if (keyData == Keys.F5 && _webView.CoreWebView2 != null)
            {
                ShowLoading("در حال بارگذاری مجدد...");
                _webView.CoreWebView2.Navigate(_currentUrl);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ── diagnostic injection ───────────────────────────────────────────────
        private void InjectDiagData()
        {
            static string Dv(System.Collections.Generic.Dictionary<string, string> d, string k) =>
                d.TryGetValue(k, out var v) ? v : "...";
            try
            {
                // Only fills window.qualefenBridge if the document-created shim did not already
                // set it.
                _webView.CoreWebView2.ExecuteScriptAsync(
                    "if(!window.qualefenBridge)window.qualefenBridge=chrome.webview.hostObjects.sync.qualefenBridge;");
                var d    = _si.NetDiag;
                var parts = new[]
                {
                    "",
                    "── اطلاعات تشخیصی سیستم ──",
                    $"ویندوز: {_si.WindowsVersion}",
                    $"پردازنده: {_si.CpuName}",
                    $"رم: {_si.RamInfo}",
                    $"دیسک C: {_si.DiskInfo}",
                    $"آپتایم: {_si.Uptime}",
                    $"دامنه: {Dv(d, "domain")}",
                    $"کارت شبکه: {Dv(d, "nic")}",
                    $"پینگ گیتوی: {Dv(d, "ping_gw")}",
                    $"پینگ اینترنت: {Dv(d, "ping_net")}",
                    $"پینگ نت ملی: {Dv(d, "ping_ir")}",
                    $"پراکسی: {Dv(d, "proxy")}",
                };
                // Starts with an empty entry, so the joined text begins with a newline and can be
                // appended after existing ticket text.
                var diag = string.Join("\n", parts);

                // escape for embedding in JS string
                var escaped = JsonSerializer.Serialize(diag);
                var js      = $"window._qualefen_diag={escaped};";
                // Runs after each load and again after each NetDiagReady event, so
                // window._qualefen_diag holds the latest values.
                _webView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        }

        // ── remote access toolbar ──────────────────────────────────────────────
        private void InjectRemoteAccessBar()
        {
            // Installed tools get a blue button with one badge, and missing ones a grey button
            // with another; each click calls open_remote_tool with the key through
            // window._qualefenB.
            string Btn(string key, string label, bool installed)
            {
                var bg     = installed ? "#2563eb" : "#374151";
                var badge  = installed
                    ? "<span style='font-size:9px;background:#16a34a;border-radius:3px;padding:1px 5px;margin-right:4px'>نصب شده</span>"
                    : "<span style='font-size:9px;background:#92400e;border-radius:3px;padding:1px 5px;margin-right:4px'>دانلود</span>";
                return $"<button onclick='window._qualefenB.open_remote_tool(\"{key}\")' style='background:{bg};color:#fff;border:none;border-radius:6px;" +
                       $"padding:5px 12px;cursor:pointer;font-size:12px;font-family:Tahoma;display:inline-flex;align-items:center;gap:4px'>" +
                       $"{badge}{label}</button>";
            }
            try
            {
                // Install status of the three tools, in the order the buttons are built.
                var (rd, ad, dd) = RemoteToolsHelper.GetStatus();
                var btns = Btn("rustdesk",   "RustDesk",   rd)
                         + Btn("anydesk",    "AnyDesk",    ad)
                         + Btn("dorsandesk", "DorsanDesk", dd);

                var html   = $"<span style='color:#94a3b8;font-size:12px;margin-left:8px'>دسترسی از راه دور:</span>{btns}";
                var htmlJs = JsonSerializer.Serialize(html);

                // Move existing new-ticket-bar into the containing page padding
                // Then project our fixed bar below it
                var script = "(function(){" +
                    // Shift the page-level new-ticket-bar to bottom of content area
                    "var nb=document.querySelector('.new-ticket-bar');" +
                    "var mc=document.querySelector('.main-col');" +
                    "if(nb && mc){" +
                    "  var r=mc.getBoundingClientRect();" +
                    "  nb.style.position='fixed';" +
                    "  nb.style.bottom='42px';" +       // above our bar
                    "  nb.style.left=(r.left+20)+'px';" +
                    "  nb.style.right=(window.innerWidth-r.right+20)+'px';" +
                    "  nb.style.zIndex='9998';" +
                    // Add padding to .main-col so content isn't hidden behind both bars
                    "  mc.style.paddingBottom='80px';" +
                    "}" +
                    "})();" +
                    // Project remote-access bar at very bottom
                    "if(!document.getElementById('_qualefen_rd_bar')){" +
                    "window._qualefenB=chrome.webview.hostObjects.sync.qualefenBridge;" +
                    "var b=document.createElement('div');" +
                    "b.id='_qualefen_rd_bar';" +
                    "b.style='position:fixed;bottom:0;left:0;right:0;background:#0f172a;padding:7px 16px;display:flex;align-items:center;gap:8px;z-index:9999;font-family:Tahoma,sans-serif;direction:rtl;box-shadow:0 -2px 8px rgba(0,0,0,.3)';" +
                    $"b.innerHTML={htmlJs};" +
                    "document.body.appendChild(b);}";
                _webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch { }
        }

        // ── tray setup ─────────────────────────────────────────────────────────
        private void BuildTray()
        {
            _trayMenu = new ContextMenuStrip();
            // Settings opened from the tray use the same dialog path as the bridge's
            // open_settings.
            _trayMenu.Items.Add("باز کردن",  null, (s, e) => ShowFromTray());
            _trayMenu.Items.Add("تنظیمات",  null, (s, e) => OpenSettings());
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add("خروج",    null, (s, e) => ExitApp());

            _trayIcon = new NotifyIcon
            {
                Text            = TrayText(),
                Icon            = MakeTrayIcon(),
                ContextMenuStrip = _trayMenu,
                Visible         = true,
            };
            _trayIcon.DoubleClick += (s, e) => ShowFromTray();
        }

        private string TrayText()
        {
            var t = string.IsNullOrEmpty(_cfg.CompanyName)
                ? "ObneTra Support Client"
                : $"ObneTra Support Client | {_cfg.CompanyName}";
            // The tooltip text is kept to at most 63 characters by cutting off the end of long
            // company names.
            return t.Length <= 63 ? t : t.Substring(0, 63);
        }

        private static Icon MakeTrayIcon()
        {
            // Draws a 32×32 blue circle with white "IT" text and turns it into an icon through its
            // HICON handle.
            var bmp = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                g.FillEllipse(new SolidBrush(Color.FromArgb(37, 99, 235)), 1, 1, 30, 30);
                using var f = AppFont.Get(8f, FontStyle.Bold);
                var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("IT", f, Brushes.White, new RectangleF(1, 1, 30, 30), fmt);
            }
            return Icon.FromHandle(bmp.GetHicon());
        }

        public void ShowFromTray()
        {
            // Show and a Normal state restore a window that was hidden or minimised; Activate
            // brings it to the front.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ExitApp()
        {
            // The position is saved before flagging the close, so Application.Exit's close passes
            // through OnFormClosing without being cancelled.
            SaveWindowPosition();
            _realClose       = true;
            // Hidden explicitly so the tray icon disappears as the app exits.
            _trayIcon.Visible = false;
            Application.Exit();
        }

        private void OnFormClosing(object s, FormClosingEventArgs e)
        {
            // Only a user close is turned into hide-to-tray; closes for other reasons, or after
            // ExitApp, proceed normally.
            if (!_realClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                SaveWindowPosition();
                Hide();
                _trayIcon.ShowBalloonTip(2000, "ObneTra Support Client",
                    "برنامه در سیستم‌تری ادامه دارد.", ToolTipIcon.Info);
            }
        }

        private void SaveWindowPosition()
        {
            // Only a Normal window's Location is a real restore position; minimised or maximised
            // coordinates are not saved.
            if (WindowState == FormWindowState.Normal)
            {
                _cfg.WindowX = Location.X;
                _cfg.WindowY = Location.Y;
                _cfg.Save();
            }
        }

        // ── settings ───────────────────────────────────────────────────────────
        public void OpenSettings()
        {
            // The dialog is disposed on every path; Cancel leaves the page, title and tray text
            // untouched.
            using var dlg = new SettingsForm(_cfg, _si);
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                ShowLoading("در حال اتصال به سرور...");
                // The URL is rebuilt because it is derived from the possibly changed settings, and
                // the title and tray text pick up a new company name.
                _currentUrl = ApiClient.BuildTicketUrl(_cfg, _si);
                _webView.CoreWebView2?.Navigate(_currentUrl);
                Text          = $"ObneTra Support Client — ثبت تیکت | {_cfg.CompanyName}";
                _trayIcon.Text = TrayText();
            }
        }

        // ── update check ───────────────────────────────────────────────────────
        private async Task CheckUpdateAsync()
        {
            string? script = null;
            try
            {
                // Any missing field, an older or equal version, or an exception ends the check
                // silently with no banner and _update left as it was.
                var info = await ApiClient.CheckVersionAsync();
                if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.DownloadUrl))
                    return;
                if (!IsNewerVersion(info.Version, ApiClient.CurrentVer))
                    return;

                // Recorded before the banner is built, so UpdateInfo and InstallUpdate see the
                // version even if injecting the banner fails.
                _update = info;
                var ver  = info.Version;
                var url  = info.DownloadUrl;
                var force = info.ForceUpdate;

                // A forced update has no dismiss button, and dims everything below the 70px banner
                // with an overlay.
                var skipBtn  = force ? "" : "<button onclick=\"document.getElementById('upd').remove()\" style='position:absolute;top:8px;left:12px;background:none;border:1px solid rgba(255,255,255,.6);color:#fff;border-radius:10px;padding:2px 10px;cursor:pointer'>بعداً</button>";
                var overlay  = force ? "<div id=updov style='position:fixed;top:70px;left:0;right:0;bottom:0;background:rgba(0,0,0,.7);z-index:9998'></div>" : "";
                var inner    = $"<div id=upd style='position:fixed;top:0;left:0;right:0;z-index:9999;background:#1e40af;color:#fff;padding:14px 20px;text-align:center;font-family:Tahoma,sans-serif;direction:rtl'><b>🔔 نسخه جدید {ver} در دسترس است</b> &nbsp; <a href='{url}' target='_blank' style='background:white;color:#1e40af;padding:5px 18px;border-radius:14px;font-weight:bold;text-decoration:none'>⬇ دانلود نسخه {ver}</a><br><small style='opacity:.85'>پس از دانلود، برنامه را ببندید و فایل دانلود شده را اجرا کنید</small>{skipBtn}</div>{overlay}";
                var safeHtml = JsonSerializer.Serialize(inner);
                // Parsed through a template element, whose content is inserted as the first child
                // of the body.
                script = "var _t=document.createElement('template');_t.innerHTML=" + safeHtml + ";document.body.insertBefore(_t.content,document.body.firstChild);";

                if (!IsDisposed)
                    Invoke(new Action(() => _webView.CoreWebView2.ExecuteScriptAsync(script)));
            }
            catch { }
        }

        private static bool IsNewerVersion(string server, string current)
        {
            // Reads up to three dot-separated parts, and missing or non-numeric parts become 0;
            // for example, "2.x" parses to [2,0,0].
            int[] Parse(string v)
            {
                var p = v.Trim().Split('.');
                return new[]
                {
                    p.Length > 0 && int.TryParse(p[0], out var a) ? a : 0,
                    p.Length > 1 && int.TryParse(p[1], out var b) ? b : 0,
                    p.Length > 2 && int.TryParse(p[2], out var c) ? c : 0,
                };
            }
            var s = Parse(server);
            var cur = Parse(current);
            // The first differing part decides; "1.4.0" vs "1.3.9" returns true at the second
            // part, while "2.0" vs "2.0.0" are equal and return false, and any fourth part is
            // ignored.
            for (int i = 0; i < 3; i++)
            {
                if (s[i] > cur[i]) return true;
                if (s[i] < cur[i]) return false;
            }
            return false;
        }

        // ── bridge calls ───────────────────────────────────────────────────────
        /// <summary>Runs a on the UI thread; skipped when the form is disposed or has no handle yet.</summary>
        public void Ui(Action a)
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(a);
        }

        public void Notify(string title, string body) =>
            Ui(() => { try { _trayIcon.ShowBalloonTip(4000, title, body, ToolTipIcon.Info); } catch { } });

        /// <summary>True when Windows' app theme is dark; false when that can't be read.</summary>
        public static bool OsDark()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // AppsUseLightTheme set to 0 means dark; a missing key or a non-integer value
                // counts as light.
                return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
            }
            catch { return false; }
        }

        /// <summary>The known newer version for client_caps' "update", or null when there is none.</summary>
        public object? UpdateInfo()
        {
            // Reads the field once so the null check and the property reads use the same object.
            var u = _update;
            if (u == null) return null;
            // The anonymous object's lower-case property names are the shape the caller sees.
            return new { version = u.Version, force = u.ForceUpdate, in_app = Updater.CanInstallInApp(u), changelog = u.Changelog };
        }

        /// <summary>
        /// Downloads and starts the installer in-app where that is allowed, showing the percent on
        /// the loading overlay; otherwise, or when it fails, tells why and opens the download page.
        /// </summary>
        public async void InstallUpdate()
        {
            var u = _update;
            if (u == null) return;
            // The overlay is shown only for in-app installs; otherwise DownloadAsync's result
            // leads straight to the fallback below.
            if (Updater.CanInstallInApp(u)) ShowLoading("در حال دانلود به‌روزرسانی...");
            var (path, error) = await Updater.DownloadAsync(u,
                pct => Ui(() => _loadLabel.Text = $"در حال دانلود به‌روزرسانی... {pct}%"));
            // A started installer ends the app through ExitApp, so the position is saved and the
            // tray icon removed.
            if (path != null && Updater.RunInstaller(path)) { ExitApp(); return; }
            HideOverlay();
            // With no file, the downloader's error text is shown; with a file whose installer
            // would not start, a fixed message is shown.
            Notify("ObneTra Support Client", path == null ? error : "اجرای نصّاب ممکن نشد");
            Updater.OpenDownloadPage(u);
        }

        /// <summary>
        /// Collection runs on the thread pool so the UI stays responsive during network probes.
        /// </summary>
        public void RefreshDiag() => Task.Run(() => _si.CollectNetDiag());

        /// <summary>
        /// After the user confirms the capture, hands it to the page as window._qualefen_screenshot
        /// (target and a JPEG data URL); nothing is sent when the user cancels.
        /// </summary>
        public void TakeScreenshot(string target) => Ui(() =>
        {
            try
            {
                var jpg = ScreenshotForm.CaptureAndConfirm(this);
                if (jpg == null) return;
                // The target is echoed back so the page knows which field the image belongs to.
                var shot = JsonSerializer.Serialize(new { target, image = "data:image/jpeg;base64," + Convert.ToBase64String(jpg) });
                _webView.CoreWebView2.ExecuteScriptAsync($"window._qualefen_screenshot={shot};");
            }
            catch { }
        });

        // ── helpers ────────────────────────────────────────────────────────────
        private static Icon LoadAppIcon()
        {
            // Uses the executable's own icon, falling back to the generic application icon when
            // none can be extracted.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
            catch { return SystemIcons.Application; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the tray icon removes it from the notification area, as well as
                // releasing the menu and the browser.
                _trayIcon?.Dispose();
                _trayMenu?.Dispose();
                _webView?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
