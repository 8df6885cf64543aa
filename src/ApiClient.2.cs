using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalteZa
{
    public static class ApiClient
    {
        /// <summary>
        /// One client for the whole process; every call gives up after 8 seconds, and the caller
        /// sees that as a null result or a silent failure.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        /// <summary>
        /// Sent to the server on every ticket page load and heartbeat, and compared against the
        /// server's version by IsNewerVersion, so it must stay in numeric major.minor.patch form.
        /// </summary>
        public const string CurrentVer = "2.0.0";


        public static bool IsDevMode { get; internal set; } = false;

        /// <summary>
        /// All endpoint URLs below are computed on each read, so changing IsDevMode changes every
        /// later request, as well as which pages IsServerUri accepts.
        /// </summary>
        public static string ServerBase => IsDevMode
            ? "https://helpdesk-vendor.example/qualefen-dev"
            : "https://support.helpdesk-vendor.example";

        public static string TicketUrl    => ServerBase + "/ticket_client.php";
        public static string IdentifyUrl  => ServerBase + "/api/client_info.php?action=identify";
        public static string VersionUrl   => ServerBase + "/api/client_info.php?action=version";
        public static string HeartbeatUrl => ServerBase + "/api/client_info.php?action=heartbeat";

        // ── identify ───────────────────────────────────────────────────────────
        public static async Task<IdentifyResult?> IdentifyAsync(SystemInfo si, string manualCode = "")
        {
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string,string>("local_ip",    si.LocalIp),
                    new KeyValuePair<string,string>("ad_domain",   si.AdDomain),
                    new KeyValuePair<string,string>("public_ip",   si.PublicIp),
                    new KeyValuePair<string,string>("manual_code", manualCode),
                });
                var resp = await Http.PostAsync(IdentifyUrl, content);
                var json = await resp.Content.ReadAsStringAsync();
                // Parse throws on an empty or HTML error body; the catch below turns that into
                // null.
                var doc  = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // GetBoolean throws when "ok" is not a JSON boolean, which also ends in null
                // instead of a match.
                if (root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
                {
                    return new IdentifyResult
                    {
                        CompanyId   = root.GetProperty("company_id").GetInt32(),
                        CompanyName = root.GetProperty("company_name").GetString() ?? "",
                        ApiToken    = root.GetProperty("api_token").GetString()    ?? "",
                        MatchMethod = root.TryGetProperty("match_method", out var m) ? (m.GetString() ?? "") : "",
                    };
                }
            }
            catch { }
            return null;
        }

        // ── build ticket URL ───────────────────────────────────────────────────
        public static string BuildTicketUrl(Config cfg, SystemInfo si, string view = "list")
        {
            var sb = new StringBuilder();
            void Add(string k, string v)
            {
                // The separator is written before every pair except the first, so the result never
                // starts or ends with '&'.
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(k));
                sb.Append('=');
                sb.Append(Uri.EscapeDataString(v ?? ""));
            }
            Add("token",          cfg.ApiToken);
            Add("company_id",     cfg.CompanyId.ToString());
            Add("user_name",      cfg.FullName);
            Add("contact_phone",  cfg.EmergencyPhone);
            Add("computer_name",  si.ComputerName);
            Add("windows_user",   si.WindowsUser);
            Add("hardware_id",    si.HardwareId);
            Add("client_ip",      si.LocalIp);
            Add("ad_domain",      si.AdDomain);
            Add("os_info",        si.OsInfo);
            Add("client_version", CurrentVer);
            Add("view",           view);
            // The API token travels in the query string, so it is part of the URL the WebView
            // loads and stores as _currentUrl.
            return TicketUrl + "?" + sb;
        }

        // ── heartbeat ──────────────────────────────────────────────────────────
        public static async Task HeartbeatAsync(Config cfg, SystemInfo si)
        {
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string,string>("token",         cfg.ApiToken),
                    new KeyValuePair<string,string>("hardware_id",   si.HardwareId),
                    new KeyValuePair<string,string>("cpu_pct",       si.CpuUsagePercent.ToString()),
                    new KeyValuePair<string,string>("ram_total_mb",  si.RamTotalMb.ToString()),
                    new KeyValuePair<string,string>("ram_free_mb",   si.RamFreeMb.ToString()),
                    new KeyValuePair<string,string>("disk_total_gb", si.DiskTotalGb.ToString()),
                    new KeyValuePair<string,string>("disk_free_gb",  si.DiskFreeGb.ToString()),
                    new KeyValuePair<string,string>("uptime_min",    si.UptimeMinutes.ToString()),
                    new KeyValuePair<string,string>("client_ip",     si.LocalIp),
                    new KeyValuePair<string,string>("client_ver",    CurrentVer),
                });
                await Http.PostAsync(HeartbeatUrl, content);
            }
            catch { }
        }

        // ── check version ──────────────────────────────────────────────────────
        public static async Task<VersionInfo?> CheckVersionAsync()
        {
            try
            {
                var json = await Http.GetStringAsync(VersionUrl);
                var doc  = JsonDocument.Parse(json);
                var root = doc.RootElement;
                return new VersionInfo
                {
                    Version     = root.TryGetProperty("version", out var ve)      ? (ve.GetString() ?? "") : "",
                    DownloadUrl = root.TryGetProperty("download_url", out var du) ? (du.GetString() ?? "") : "",
                    ForceUpdate = root.TryGetProperty("force_update", out var fu) && fu.GetBoolean(),
                };
            }
            catch { return null; }
        }
    }

    public class IdentifyResult
    {
        public int    CompanyId   { get; set; }
        public string CompanyName { get; set; } = "";
        public string ApiToken    { get; set; } = "";
        public string MatchMethod { get; set; } = "";
    }

    public class VersionInfo
    {
        public string Version     { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public bool   ForceUpdate { get; set; }
    }
}
