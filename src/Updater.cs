/*
 * Runs an in-app update as steps the caller takes in order: CanInstallInApp decides whether the
 * version info qualifies, DownloadAsync streams the installer into a fixed temp folder with
 * whole-percent progress and keeps it only if its SHA-256 matches, and RunInstaller starts the
 * verified file with silent switches. OpenDownloadPage is the manual fallback, and CleanupOld
 * removes installers older than a day from the same folder. Failures come back as a null path with
 * a message, not as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GalteZa {
    /// <summary>
    /// آپدیت داخلی — دانلود نصّابِ ویندوز با نمایش درصد پیشرفت، تأیید SHA-256
    /// در برابر مقدار مورد انتظار، و اجرای بی‌صدای نصّاب.
    /// </summary>
    public static class Updater {
        /// <summary>آپدیت درون‌برنامه‌ای فقط وقتی: آدرس نصّاب معتبر و sha256 کامل باشد.</summary>
        public static bool CanInstallInApp(VersionInfo v) =>
            ApiClient.IsTrusted(v.InstallerUrl) && v.Sha256.Length == 64;

        /// <summary>نام فایل موقت امن — فقط رقم و نقطه (بدون تراورس مسیر)</summary>
        static string SafeVer(string v) {
            // Keeps only digits and dots, so "3.4.0-beta/../x" becomes "3.4.0.." and no separator
            // or letter reaches the path; a version with no digits or dots gives "new".
            string s = new string(v.Where(c => char.IsDigit(c) || c == '.').ToArray());
            return s.Length == 0 ? "new" : s;
        }

        /// <summary>
        /// Failures such as a locked file are ignored, so cleanup never replaces the result being
        /// returned.
        /// </summary>
        static void TryDelete(string f) { try { File.Delete(f); } catch { } }

        public static async Task<(string path, string error)> DownloadAsync(VersionInfo v, Action<int> progress) {
            // Repeating the check means no download starts without a trusted URL and a
            // 64-character hash.
            if (!CanInstallInApp(v))
                return (null, "آپدیت درون‌برنامه‌ای برای این نسخه فعال نیست");

            string dir = Path.Combine(Path.GetTempPath(), "ObneTraSupportUpdate");
            // One version always maps to one file, and File.Create later overwrites any earlier or
            // partial copy.
            string tmp = Path.Combine(dir, "GalteZa-Setup-" + SafeVer(v.Version) + ".exe");
            try {
                Directory.CreateDirectory(dir);
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd($"ObneTraSupportClient/{ApiClient.CurrentVer} (Windows)");
                // ResponseHeadersRead returns once headers arrive, so the body is streamed in
                // chunks for progress instead of buffered whole.
                using var resp = await http.GetAsync(v.InstallerUrl, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode)
                    return (null, "دانلود ناموفق بود (" + (int)resp.StatusCode + ")");
                // پس از redirect، آدرس نهایی هم باید معتبر باشد
                if (!ApiClient.IsTrusted(resp.RequestMessage?.RequestUri?.ToString()))
                    return (null, "آدرس دانلود معتبر نیست");

                // With no Content-Length this is 0, which turns progress reporting off while the
                // download still completes.
                long total = resp.Content.Headers.ContentLength ?? 0;
                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = File.Create(tmp)) {
                    var buf = new byte[81920];
                    long read = 0;
                    int n;
                    int last = -1;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0) {
                        await dst.WriteAsync(buf, 0, n);
                        read += n;
                        if (total > 0) {
                            // The product is taken in long before dividing, so 40,960,000 of
                            // 81,920,000 bytes gives 50; last makes each percentage fire only
                            // once.
                            int pct = (int)(read * 100 / total);
                            if (pct != last) { last = pct; progress(pct); }
                        }
                    }
                }
                // تأیید امنیتی: هش فایل باید با sha256 مورد انتظار یکی باشد
                string hash;
                // Re-reading the closed file hashes exactly what reached disk, and the dashed
                // upper-case hex from BitConverter becomes lower-case hex without dashes.
                using (var sha = SHA256.Create())
                using (var st = File.OpenRead(tmp))
                    hash = BitConverter.ToString(sha.ComputeHash(st)).Replace("-", "").ToLowerInvariant();
                // The comparison is ordinal and case-sensitive, so the expected Sha256 must be
                // lower-case hex to match.
                if (hash != v.Sha256) {
                    TryDelete(tmp);
                    return (null, "فایل دانلودشده سالم نیست؛ دوباره تلاش کنید");
                }
                return (tmp, "");
            } catch (Exception ex) {
                // Any exception removes the partial file, and its message is included in the
                // returned error text.
                TryDelete(tmp);
                return (null, "دانلود ناموفق بود: " + ex.Message);
            }
        }

        /// <summary>اجرای بی‌صدای نصّاب؛ نصّاب خود برنامه را می‌بندد، نصب و اجرا می‌کند</summary>
        public static bool RunInstaller(string path) {
            try {
                // Success means only that the process started, not that installation finished.
                Process.Start(new ProcessStartInfo(path,
                    "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true });
                return true;
            } catch { return false; }
        }

        /// <summary>دانلود دستی در صورت ناموفق‌بودن آپدیت خودکار</summary>
        public static void OpenDownloadPage(VersionInfo v) {
            // An untrusted DownloadUrl is replaced by the fixed downloads page.
            string url = ApiClient.IsTrusted(v.DownloadUrl) ? v.DownloadUrl : "https://support.obnetra.ir/downloads/";
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        public static void CleanupOld() {
            // Any error while listing or reading the folder is ignored.
            try {
                string dir = Path.Combine(Path.GetTempPath(), "ObneTraSupportUpdate");
                if (!Directory.Exists(dir)) return;
                // Only names produced by DownloadAsync that were last written more than a day ago,
                // by the local clock, are deleted, so a fresh download is kept.
                foreach (var f in Directory.GetFiles(dir, "GalteZa-Setup-*.exe"))
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1)) TryDelete(f);
            } catch { }
        }
    }
}
