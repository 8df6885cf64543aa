/*
 * STAND-IN for the WebView2 browser control (Microsoft.Web.WebView2.WinForms / .Core), which is a
 * renderer and does not run here. Only the members MainForm uses exist. Navigate raises
 * NavigationStarting, fetches the page over HTTP, shows its text in the control, sets Source and
 * raises NavigationCompleted on the UI thread (IsSuccess from the HTTP status, false when the
 * connection fails). No script runs: every script handed in is written to standard output, one
 * line each, so a run can read what the program injected. Host objects are kept by name.
 * EnsureCoreWebView2Async fails, as without the runtime, when WEBVIEW2_BROWSER_EXECUTABLE_FOLDER
 * names a folder that does not exist.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        readonly TextBox _text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public WebView2() { Controls.Add(_text); }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public async Task EnsureCoreWebView2Async()
        {
            // The real control starts its browser process asynchronously; so does this one.
            await Task.Yield();
            var folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder))
                throw new InvalidOperationException("WebView2 Runtime not found: " + folder);
            CoreWebView2 ??= new CoreWebView2(this);
        }

        internal void Show(string page, bool ok)
        {
            var text = Regex.Replace(page, "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<(br|/tr|/h\\d|/p|/div)[^>]*>", "\r\n", RegexOptions.IgnoreCase);
            _text.Text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " ")).Trim();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        readonly WebView2 _view;
        readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>();

        internal CoreWebView2(WebView2 view) { _view = view; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

        public string Source { get; private set; } = "about:blank";

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public async void Navigate(string uri)
        {
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri));
            string page; bool ok;
            try
            {
                using var resp = await Http.GetAsync(uri);
                page = await resp.Content.ReadAsStringAsync();
                ok = resp.IsSuccessStatusCode;
            }
            catch (Exception ex) { page = ex.Message; ok = false; }
            void Done() { Source = uri; _view.Show(page, ok); }
            if (_view.InvokeRequired) _view.BeginInvoke(new Action(Done)); else Done();
        }

        static Task<string> Script(string kind, string js)
        {
            Console.WriteLine("[webview2] " + kind + ": " + js.Replace("\r", "").Replace("\n", " "));
            return Task.FromResult("null");
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Script("on-document-created", javaScript);

        public Task<string> ExecuteScriptAsync(string javaScript) => Script("execute", javaScript);

        public void AddHostObjectToScript(string name, object rawObject) { lock (_hostObjects) _hostObjects[name] = rawObject; }

        public void RemoveHostObjectFromScript(string name) { lock (_hostObjects) _hostObjects.Remove(name); }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }
}
