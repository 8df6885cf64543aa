/*
 * Builds a signed emergency link and draws it as a QR bitmap. BuildUrl puts company, device and
 * user details plus a Unix timestamp into hand-built JSON, encodes it as base64url and appends a
 * truncated HMAC-SHA256 signature. Render draws any string as a black-on-white module grid.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QRCoder;

namespace GalteZa {
    /// <summary>
    /// لینک اضطراریِ امضاشده برای کسی که اینترنت ندارد؛ به‌صورت QR نمایش داده می‌شود.
    /// </summary>
    public static class OfflineQr {
        public const string Url = "https://support.helpdesk.example/sos.php";

        public static string BuildUrl(Config cfg, SystemInfo si, string flags) {
            // Callers must handle null, which means no positive company id or no usable secret.
            if (cfg.CompanyId <= 0) return null;
            bool dev = DeviceAuth.HasDevice(cfg) && cfg.DeviceId > 0;
            string sec = dev ? DeviceAuth.SosSecret(cfg) : "";
            // The device secret signs when present, and only then are the k and i fields added;
            // otherwise the API token signs and those fields are left out.
            string secret = sec.Length > 0 ? sec : cfg.ApiToken;
            if (string.IsNullOrEmpty(secret)) return null;

            string json = "{" + string.Join(",", new[] {
                Q("v")+":"+Q(ApiClient.CurrentVer),
                Q("c")+":"+cfg.CompanyId,
                Q("h")+":"+Q(si.HardwareId),
                Q("n")+":"+Q(Cut(si.ComputerName,40)),
                Q("u")+":"+Q(Cut(cfg.FullName,40)),
                Q("p")+":"+Q(Cut(cfg.EmergencyPhone,20)),
                Q("x")+":"+Q(flags),
                Q("t")+":"+DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            }.Concat(sec.Length > 0 ? new[] { Q("k")+":2", Q("i")+":"+cfg.DeviceId } : Array.Empty<string>())) + "}";

            string d = B64Url(Encoding.UTF8.GetBytes(json));
            string sig;
            // The HMAC covers the encoded text d, not the raw JSON; keeping 22 base64url
            // characters keeps 132 of the 256 signature bits.
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                sig = B64Url(h.ComputeHash(Encoding.ASCII.GetBytes(d))).Substring(0, 22);
            return Url + "?d=" + d + "&s=" + sig;
        }

        public static Bitmap Render(string text, int maxPx) {
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M)) {
                var m = data.ModuleMatrix;
                int n = m.Count;
                // Integer scale of at least 2: maxPx 300 and n 33 give scale 9 and a 297-pixel
                // image, and when n exceeds maxPx/2 the image ends up larger than maxPx.
                int scale = Math.Max(2, maxPx / n);
                var bmp = new Bitmap(n * scale, n * scale);
                using (var g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.White);
                    for (int y = 0; y < n; y++)
                        for (int x = 0; x < n; x++)
                            if (m[y][x]) g.FillRectangle(Brushes.Black, x * scale, y * scale, scale, scale);
                }
                return bmp;
            }
        }

        /// <summary>
        /// Quotes a JSON string by escaping quote and backslash and writing control characters as
        /// four-digit hex escapes; null becomes an empty string.
        /// </summary>
        static string Q(string s) {
            var sb = new StringBuilder("\"");
            foreach (char c in (s ?? "")) {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
        static string Cut(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n));
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
