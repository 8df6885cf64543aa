/*
 * Exposes a fixed set of calls to the embedded page. Each call first checks the form's PageTrusted
 * flag; when it is false, the call does nothing or returns an empty JSON object. The real work is
 * passed to MainForm, SystemInfo and RemoteToolsHelper. Settings and update installation go
 * through the form's Ui method, while tool launching runs as a background task so the page call
 * does not wait for it.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalteZa {
    /// <summary>
    /// ComVisible is needed so script in the page can reach this object's methods through COM.
    /// </summary>
    [ComVisible(true)]
    public class JsBridge {
        readonly Config _cfg;
        readonly SystemInfo _si;
        readonly MainForm _form;

        public JsBridge(Config cfg, SystemInfo si, MainForm form) { _cfg = cfg; _si = si; _form = form; }

        // تنها صفحهٔ متعلّق به همین برنامه می‌تواند این متدها را صدا بزند.
        // هر تماس اول بررسی می‌شود و اگر صفحه مورد اعتماد نباشد هیچ کاری نمی‌شود.
        bool Ok => _form.PageTrusted;

        // ── ناوبری ──
        public void open_settings() { if (Ok) _form.Ui(_form.OpenSettings); }

        // ── اعلان ──
        public void show_notification(string title, string body) { if (Ok) _form.Notify(title ?? "", body ?? ""); }

        // ── ابزار راه‌دور: باز کردن آن ──
        // به‌جای آدرس خام، فقط کلید می‌گیرد.
        public void open_remote_tool(string key) { if (Ok) Task.Run(() => RemoteToolsHelper.OpenTool(key ?? "")); }

        // قابلیت‌های همین نصب به صفحه اعلام می‌شود.
        public string client_caps() {
            if (!Ok) return "{}";
            // Built fresh on every call, so theme, update state and tool status reflect the moment
            // of the query; the object-typed values are serialized by their runtime types.
            var d = new Dictionary<string, object> {
                ["ver"] = ApiClient.CurrentVer,
                ["caps"] = new[] { "diag", "screenshot", "update", "remote", "notify", "settings", "alerts" },
                ["theme"] = MainForm.OsDark() ? "dark" : "light",
                ["update"] = _form.UpdateInfo(),   // مدیریت بروزرسانی از داخل خودِ سایت
                ["remote"] = RemoteToolsHelper.StatusMap()
            };
            return JsonSerializer.Serialize(d);
        }

        // ── گزارش عیب: کل نتیجهٔ تشخیص، آماده برای نمایش در صفحه ──
        public string get_diag() {
            if (!Ok) return "{}";
            return _si.DiagJson();
        }
        public void refresh_diag() { if (Ok) _form.RefreshDiag(); }

        // ── عکس از صفحه ──
        public void take_screenshot(string target) { if (Ok) _form.TakeScreenshot(target ?? ""); }

        // ── به‌روزرسانی برنامه ──
        public void install_update() { if (Ok) _form.Ui(_form.InstallUpdate); }
    }
}
