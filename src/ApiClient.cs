/*
 * Talks to the helpdesk server for the client. It defines result types for each server action and
 * a static ApiClient that sends them through one shared HttpClient. The device-authenticated
 * actions (enrollment, portal session, alert polling and acknowledgement, heartbeat) all go
 * through PostAsync. PostAsync reads DeviceAuth's current key, generation and token, attaches the
 * right credential and parses the JSON reply. Identification and version checks call the
 * HttpClient directly and send no credential. Alerts pass through ClientAlert.From, which drops
 * unknown kinds and clamps text lengths, and every network or parse failure ends as null or a
 * short code rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalteZa
{
    /// <summary>
    /// Response from /api/client_info.php?action=identify (manual / LAN paths only).
    /// </summary>
    public class IdentifyResult
    {
        public int    CompanyId   { get; set; }
        public string CompanyName { get; set; } = "";
        public string ApiToken    { get; set; } = "";
        public string MatchMethod { get; set; } = "";
    }

    /// <summary>
    /// Response from /api/client_info.php?action=enroll (device-key protocol v2).
    /// </summary>
    public class EnrollResult
    {
        /// <summary>
        /// Ok is true only when the server's "ok" is the JSON literal true; absent numeric fields
        /// read as 0 and absent strings as empty, so a failed enroll shows up as Ok false with the
        /// reason in Error.
        /// </summary>
        public bool   Ok          { get; set; }
        public int    CompanyId   { get; set; }
        public int    DeviceId    { get; set; }
        public string DeviceKey   { get; set; } = "";
        public string SosSecret   { get; set; } = "";
        public string Error       { get; set; } = "";
    }

    /// <summary>
    /// Response from action=portal_session (one-click portal login).
    /// </summary>
    public class SessionResult
    {
        public bool   Ok      { get; set; }
        public string Session { get; set; } = "";
        public string Error   { get; set; } = "";
    }

    /// <summary>
    /// One poll tick's answer from the alerts request.
    /// </summary>
    public class AlertPoll
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Filled from the reply's integer "poll" field, and 0 when it is missing.
        /// </summary>
        public int Poll { get; set; }
        /// <summary>
        /// Only filled when Ok is true; entries that ClientAlert.From rejects are left out, so a
        /// successful poll can still have an empty list.
        /// </summary>
        public List<ClientAlert> Alerts { get; } = new();
    }

    /// <summary>
    /// A support-to-client action request. Only the four known kinds are ever
    /// accepted - an unknown kind from a future server is dropped here.
    /// </summary>
    public class ClientAlert
    {
        /// <summary>
        /// From returns null for any "kind" not in this list, so adding a kind means adding it here
        /// first.
        /// </summary>
        public static readonly string[] Kinds =
            new[] { "remote_request", "call_me", "action_needed", "message" };

        public int    Id           { get; set; }
        /// <summary>
        /// From never sets this, so every parsed alert keeps -1 unless a caller assigns it.
        /// </summary>
        public int    Gen          { get; set; } = -1;   // device generation, -1 = unset
        public string Kind         { get; set; } = "";
        public string Title        { get; set; } = "";
        public string Body         { get; set; } = "";
        public string RemoteTool   { get; set; } = "";
        public string ToolLabel    { get; set; } = "";
        public int    TicketId     { get; set; }
        public string TicketNumber { get; set; } = "";
        /// <summary>
        /// Parsed as an integer; missing, non-numeric or out-of-range values become 0.
        /// </summary>
        public int    ExpiresIn    { get; set; }

        // --- v3.3 method (remote_request only) ---
        public static readonly string[] Launches = new[] { "dorsandesk", "anydesk", "rustdesk", "none" };

        /// <summary>
        /// Which connection tool the request is for: dorsandesk, anydesk, rustdesk or none.
        /// </summary>
        public string Launch { get; set; } = "none";

        /// <summary>ID prompt: no|optional|required.</summary>
        public string AskId { get; set; } = "no";

        /// <summary>Password prompt: no|optional - only ever alongside an ID prompt.</summary>
        public string AskPassword { get; set; } = "no";

        /// <summary>Operator instructions, max 500 characters.</summary>
        public string Instructions { get; set; } = "";

        /// <summary>
        /// Builds a validated alert from one JSON array entry, or returns null. An entry is
        /// rejected when its id is not positive, its kind is not in Kinds, or it is a
        /// remote_request that has neither a method object nor the accepted RemoteTool value. Any
        /// exception while reading also yields null, so one bad entry never aborts the whole poll.
        /// </summary>
        public static ClientAlert? From(JsonElement a)
        {
            // Reads a string property; a missing key or any non-string value gives "" instead of
            // throwing.
            string S(string k) => a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
            // Reads an Int32 property; a missing key, a non-number, or a number outside the Int32
            // range gives 0.
            int I(string k) => a.TryGetProperty(k, out var v)
                && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
            try
            {
                var c = new ClientAlert
                {
                    Id = I("id"), Kind = S("kind"), Title = S("title"), Body = S("body"),
                    RemoteTool = S("remote_tool"), ToolLabel = S("tool_label"),
                    TicketId = I("ticket_id"), TicketNumber = S("ticket_number"),
                    ExpiresIn = I("expires_in"),
                };
                // A missing id reads as 0 and fails here, as does an id such as -3. A kind such as
                // "reboot" is absent from Kinds and is rejected too.
                if (c.Id <= 0 || Array.IndexOf(Kinds, c.Kind) < 0) return null;
                if (c.Kind == "remote_request")
                {
                    // Method object if present (v3.3); without it only a
                    // dorsandesk request is accepted (v2 behaviour).
                    if (a.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.Object)
                    {
                        // Same string rule as S, but it reads from the nested method object.
                        string M(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                            ? v.GetString() ?? "" : "";
                        // Unknown or missing launch values fall back to "none"; for example, "ssh"
                        // becomes "none".
                        c.Launch = Array.IndexOf(Launches, M("launch")) >= 0 ? M("launch") : "none";
                        // Only the two listed values pass through unchanged; anything else,
                        // including "REQUIRED" with different case, becomes "no".
                        c.AskId = (M("ask_id") is "optional" or "required") ? M("ask_id") : "no";
                        // A password is only ever asked alongside an ID field.
                        c.AskPassword = (M("ask_password") == "optional" && c.AskId != "no") ? "optional" : "no";
                        // A missing or non-string value gives "", so Instructions is never null.
                        c.Instructions = M("instructions");
                        // An instruction text of 620 characters keeps its first 500.
                        if (c.Instructions.Length > 500) c.Instructions = c.Instructions.Substring(0, 500);
                    }
                    else
                    {
                        // Without a method object, only the one accepted RemoteTool value is kept;
                        // such a request is then treated as that tool with a required ID prompt.
                        if (c.RemoteTool != "dorsandesk") return null;
                        c.Launch = "dorsandesk";
                        c.AskId = "required";
                    }
                }
                // Clamp displayed text: a 200-character title keeps 150 and a 1,500-character body
                // keeps 1,000; ToolLabel is capped at 30.
                if (c.Title.Length > 150) c.Title = c.Title.Substring(0, 150);
                if (c.Body.Length > 1000) c.Body = c.Body.Substring(0, 1000);
                if (c.ToolLabel.Length > 30) c.ToolLabel = c.ToolLabel.Substring(0, 30);
                // An empty label gets a fixed default: a generic connection-tool label when Launch
                // is "none", otherwise a fixed tool name.
                if (c.ToolLabel.Length == 0)
                    c.ToolLabel = c.Launch == "none" ? "ابزار اتصال" : "DorsanDesk";
                return c;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Result of the version check - tells the caller what the newest known
    /// version and its download are, and whether an update is required.
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// Every string here is "" when the server omits the field or sends a non-string.
        /// </summary>
        public string Version      { get; set; } = "";
        public string DownloadUrl  { get; set; } = "";
        /// <summary>Installer package URL; empty when none is provided.</summary>
        public string InstallerUrl { get; set; } = "";
        /// <summary>SHA-256 of the download, lower-case; empty when none is provided</summary>
        public string Sha256       { get; set; } = "";
        /// <summary>
        /// Taken verbatim from the reply; an empty string means none was sent.
        /// </summary>
        public string Changelog    { get; set; } = "";
        /// <summary>
        /// True only when the JSON value is the literal true; a string "true" or 1 reads as false.
        /// </summary>
        public bool   ForceUpdate  { get; set; }
    }

    public static class ApiClient
    {
        /// <summary>هاست‌هایی که کلاینت مجاز به اعتماد یا دانلود از آن‌هاست.</summary>
        public static readonly string[] TrustedHosts = { "support.helpdesk.example", "qualefen.helpdesk.example", "helpdesk.example", "www.helpdesk.example" };

        /// <summary>
        /// Returns true only for an absolute https URL whose host equals one of TrustedHosts,
        /// ignoring case. An http URL or an unlisted subdomain of a listed host returns false.
        /// Uri.Host excludes the port, so an https URL on a listed host with an explicit port still
        /// passes.
        /// </summary>
        public static bool IsTrusted(string? url)
        {
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                return false;
            foreach (var h in TrustedHosts)
                if (string.Equals(u.Host, h, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Sent as client_ver on every server action and as client_version in the ticket link.
        /// </summary>
        public const string CurrentVer = "3.3.0";

        /// <summary>
        /// Switches both ServerBase, so every endpoint URL below, and the config file name used by
        /// Config.
        /// </summary>
        public static bool   IsDevMode  { get; internal set; }
        /// <summary>
        /// Every endpoint property below is computed on each read, so a change to IsDevMode takes
        /// effect on the next request.
        /// </summary>
        /// <remarks>The environment variable GALTEZA_SERVER, when set, replaces it (a server on this machine).</remarks>
        public static string ServerBase => Environment.GetEnvironmentVariable("GALTEZA_SERVER")
            ?? (IsDevMode ? "https://helpdesk.example/qualefen-dev" : "https://support.helpdesk.example");
        public static string TicketUrl    => ServerBase + "/ticket_client.php";
        public static string IdentifyUrl  => ServerBase + "/api/client_info.php?action=identify";
        public static string VersionUrl   => ServerBase + "/api/client_info.php?action=version";
        public static string HeartbeatUrl => ServerBase + "/api/client_info.php?action=heartbeat";
        public static string AlertsUrl     => ServerBase + "/api/client_info.php?action=alerts";
        public static string AlertAckUrl   => ServerBase + "/api/client_info.php?action=alert_ack";
        public static string EnrollUrl    => ServerBase + "/api/client_info.php?action=enroll";
        public static string SessionUrl   => ServerBase + "/api/client_info.php?action=portal_session";

        // Single reusable HttpClient — creating a new one on every IdentifyAsync
        // call risks running out of sockets (TIME_WAIT exhaustion) in a tool that
        // can detect/re-detect the network repeatedly over a long session.
        private static readonly HttpClient Http = MakeHttp();

        /// <summary>
        /// The 8-second timeout applies to every request from this class. A timeout throws, and
        /// each caller's catch turns it into null.
        /// </summary>
        private static HttpClient MakeHttp()
        {
            var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(8)
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"ObneTraSupportClient/{CurrentVer} (Windows)");
            return http;
        }

        /// <summary>
        /// v2 device-authenticated POST: authenticate with X-QUALEFEN-Device-Key header
        /// (v3.2: never in the query string/URL). Returns null on any failure.
        /// auth=false for enroll (no key yet).
        /// </summary>
        private static async Task<JsonDocument?> PostAsync(
            string url, Config cfg, List<KeyValuePair<string, string>> fields, bool auth = true, int expectGen = -1)
        {
            try
            {
                // Takes one snapshot so that the generation check, the key and the token used in
                // this request all come from the same read of DeviceAuth.
                var snap = DeviceAuth.Snapshot(cfg);
                // Stale-generation guard for background pollers: refuse to fire under a
                // device key from before an unpair/re-enroll that happened mid-tick.
                if (expectGen >= 0 && snap.gen != expectGen) return null;
                // With auth false (enrollment), the key is empty, so neither the header nor the
                // token field is added.
                var key = auth ? snap.deviceKey : "";
                // Legacy bound-token path (no device key) - the token travels in the body.
                if (auth && key.Length != 43)
                    fields.Insert(0, new KeyValuePair<string, string>("token", snap.token));
                using var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new FormUrlEncodedContent(fields)
                };
                // Only a key of exactly 43 characters is sent as the header; any other length uses
                // the token path above.
                if (key.Length == 43)
                    req.Headers.TryAddWithoutValidation("X-QUALEFEN-Device-Key", key);
                // The HTTP status is not checked; the body is parsed whatever the status, and a
                // non-JSON body throws and returns null.
                using var resp = await Http.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                var doc = JsonDocument.Parse(body);
                // A server error string is handed to DeviceAuth.CheckRejected only when a device
                // key was sent, along with that key.
                if (key.Length == 43
                    && doc.RootElement.TryGetProperty("error", out var er)
                    && er.ValueKind == JsonValueKind.String)
                    DeviceAuth.CheckRejected(cfg, er.GetString(), key);
                // The caller owns the document and must dispose it; every caller here holds it in
                // a using declaration.
                return doc;
            }
            catch { return null; }
        }

        /// <summary>
        /// Missing or non-string values give "" rather than throwing.
        /// </summary>
        private static string Str(JsonElement r, string k) =>
            r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
        /// <summary>
        /// Only the JSON literal true counts; a string "true" or the number 1 is false.
        /// </summary>
        private static bool IsOk(JsonElement r) =>
            r.TryGetProperty("ok", out var v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Protocol v2 device enrollment: exchanges the setup token for a device key.
        /// Sent without device-key authentication.
        /// </summary>
        public static async Task<EnrollResult?> EnrollAsync(
            Config cfg, SystemInfo si, string nonce, string token)
        {
            // The setup token goes in the body by hand, because auth is false and PostAsync adds
            // no credential.
            using var doc = await PostAsync(EnrollUrl, cfg, new List<KeyValuePair<string, string>>
            {
                new("token",         token),
                new("hardware_id",   si.HardwareId),
                new("windows_user", si.WindowsUser),
                new("computer_name",si.ComputerName),
                new("client_ver",    CurrentVer),
                new("nonce",         nonce),
            }, auth: false);
            // Null means a network or parse failure, while a non-null result with Ok false is a
            // server refusal.
            if (doc == null) return null;
            var r = doc.RootElement;
            // Missing or non-numeric IDs read as 0.
            static int Int(JsonElement e, string k) =>
                e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
            return new EnrollResult
            {
                Ok        = IsOk(r),
                CompanyId = Int(r, "company_id"),
                DeviceId  = Int(r, "device_id"),
                DeviceKey  = Str(r, "device_key"),
                SosSecret  = Str(r, "sos_secret"),
                Error     = Str(r, "error"),
            };
        }

        /// <summary>
        /// Silent desktop portal login (v3.2): device_key in header, auth_secret NEVER sent.
        /// Returns null when the device is not enrolled.
        /// </summary>
        public static async Task<SessionResult?> PortalSessionAsync(Config cfg, SystemInfo si)
        {
            // Returns null for an unenrolled device without making any request.
            if (!DeviceAuth.HasDevice(cfg)) return null;
            using var doc = await PostAsync(SessionUrl, cfg, new List<KeyValuePair<string, string>>
            {
                new("user_name",    cfg.FullName),
                new("contact_phone", cfg.EmergencyPhone),
                new("ad_domain",    si.AdDomain),
                new("os_info",      si.OsInfo),
                new("client_ip",    si.LocalIp),
                new("client_ver",   CurrentVer),
            });
            // Null here means the request or the JSON parse failed.
            if (doc == null) return null;
            var r = doc.RootElement;
            return new SessionResult
            {
                Ok      = IsOk(r),
                Session = Str(r, "session"),
                Error   = Str(r, "error"),
            };
        }

        /// <summary>
        /// POST system identity to the server and get back the matching company ID
        /// and API token. Errors/no-match are NOT an exception here — the result
        /// is simply null.
        /// </summary>
        public static async Task<IdentifyResult?> IdentifyAsync(SystemInfo si, string manualCode = "")
        {
            // Sends no device key or token; the server matches on the LAN, domain, public-IP and
            // manual-code fields alone.
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("local_ip",    si.LocalIp),
                    new KeyValuePair<string, string>("ad_domain",   si.AdDomain),
                    new KeyValuePair<string, string>("public_ip",   si.PublicIp),
                    new KeyValuePair<string, string>("manual_code", manualCode),
                });

                using var resp = await Http.PostAsync(IdentifyUrl, content);
                var json = await resp.Content.ReadAsStringAsync();
                using var doc  = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A non-boolean "ok" makes GetBoolean throw, and a missing company_id,
                // company_name or api_token makes GetProperty throw; the catch turns either into
                // null. match_method is optional.
                if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                {
                    return new IdentifyResult
                    {
                        CompanyId   = root.GetProperty("company_id").GetInt32(),
                        CompanyName = root.GetProperty("company_name").GetString() ?? "",
                        ApiToken    = root.GetProperty("api_token").GetString() ?? "",
                        MatchMethod = root.TryGetProperty("match_method", out var mm) ? mm.GetString() ?? "" : "",
                    };
                }
            }
            catch { }
            // Reached on a refusal, a missing ok, or any exception.
            return null;
        }

        /// <summary>
        /// Build the ticket page URL with all identity params pre-filled.
        ///
        /// When the device is enrolled the URL carries no api_token - only sm=1
        /// tells the server to use the stored device key. A legacy/manual path
        /// without a device key keeps the api_token link.
        /// </summary>
        public static string BuildTicketUrl(Config cfg, SystemInfo si, string view = "list", int tid = 0)
        {
            // Builds the query string by hand. Every key and value is escaped, so a FullName of "A
            // B" is sent as "A%20B" and a null value is sent as empty.
            var sb = new StringBuilder();
            void Add(string k, string v)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v ?? ""));
            }
            // With an enrolled device the link holds only sm=1 and no credential; otherwise the
            // stored ApiToken travels in the link as token.
            if (DeviceAuth.HasDevice(cfg))
            {
                Add("sm", "1");
            }
            else
            {
                Add("token", cfg.ApiToken);
            }
            // CompanyId is sent as "0" when setup never stored one.
            Add("company_id",    cfg.CompanyId.ToString());
            Add("user_name",     cfg.FullName);
            Add("contact_phone", cfg.EmergencyPhone);
            Add("computer_name", si.ComputerName);
            Add("windows_user",  si.WindowsUser);
            Add("hardware_id",   si.HardwareId);
            Add("client_ip",     si.LocalIp);
            Add("ad_domain",     si.AdDomain);
            Add("os_info",       si.OsInfo);
            Add("client_version", CurrentVer);
            Add("view", view);
            // A ticket ID is only added when positive. For example, view "detail" and tid 42 end
            // the query with "&view=detail&tid=42".
            if (tid > 0) Add("tid", tid.ToString());
            // TicketUrl follows ServerBase, so the same settings give a different link in dev
            // mode.
            return TicketUrl + "?" + sb;
        }

        /// <summary>
        /// POST action=alerts — one poll tick, device-authenticated; the device key
        /// rides X-QUALEFEN-Device-Key (v3.2). Unknown or malformed alerts are dropped.
        /// </summary>
        public static async Task<AlertPoll?> FetchAlertsAsync(Config cfg, SystemInfo si)
        {
            // Null means the request failed; a non-null result with Ok false means the server
            // answered without success.
            try
            {
                using var doc = await PostAsync(AlertsUrl, cfg, new List<KeyValuePair<string, string>>
                {
                    new("hardware_id", si.HardwareId),
                    new("client_ver",  CurrentVer),
                });
                if (doc == null) return null;
                var r = doc.RootElement;
                var p = new AlertPoll
                {
                    Ok   = r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
                    Poll = r.TryGetProperty("poll", out var pl) && pl.TryGetInt32(out var pn) ? pn : 0,
                };
                // Alerts are read only when ok is true and "alerts" is an array; each entry is
                // validated on its own, so the valid ones survive next to malformed ones.
                if (p.Ok && r.TryGetProperty("alerts", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var e in arr.EnumerateArray())
                        if (ClientAlert.From(e) is {} a) p.Alerts.Add(a);
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// POST alert_ack. remote_secret is only sent when one is given.
        /// Returns "" on success (also for an already expired/cancelled alert or
        /// a changed device generation), else a machine code: net|server or the
        /// server's error.
        /// </summary>
        public static async Task<string> AckAlertAsync(Config cfg, SystemInfo si, int id, string ev,
            string response = "", string note = "",
            string remoteId = "", string remoteSecret = "", int expectGen = -1)
        {
            // All fields are always sent, with empty strings for the optional ones.
            var f = new List<KeyValuePair<string, string>>
            {
                new("hardware_id", si.HardwareId),
                new("id",          id.ToString()),
                new("event",       ev),
                new("response",    response),
                new("note",        note),
                new("remote_id",   remoteId),
            };
            // remote_secret is added only when non-empty, so an empty secret never appears in the
            // form.
            if (remoteSecret.Length > 0) f.Add(new("remote_secret", remoteSecret));
            // If the device generation has moved on since the alert was received, nothing is sent
            // and success is reported.
            if (expectGen >= 0 && DeviceAuth.Generation != expectGen) return "";
            using var doc = await PostAsync(AlertAckUrl, cfg, f, expectGen: expectGen);
            // A failed request reports success when the generation changed during it; otherwise it
            // reports "net".
            if (doc == null) return (expectGen >= 0 && DeviceAuth.Generation != expectGen) ? "" : "net";
            var r = doc.RootElement;
            if (IsOk(r)) return "";
            // Terminal states the ack could race past - idempotent, not "unacked".
            var err = Str(r, "error");
            // For example, an "expired" reply gives "", an "unknown_id" reply gives "unknown_id",
            // and a failure with no error text gives "server".
            return err is "expired" or "cancelled" ? "" : (err.Length > 0 ? err : "server");
        }

        // Heartbeat: a dedicated liveness request with a resource snapshot,
        // so the server sees the client as online between other requests.
        public static async Task HeartbeatAsync(Config cfg, SystemInfo si)
        {
            // The reply is ignored and disposed at once; only sending it matters.
            try
            {
                using var _ = await PostAsync(HeartbeatUrl, cfg, new()
                {
                    new("hardware_id", si.HardwareId),
                    // Resource snapshot.
                    new("cpu_pct",        si.CpuUsagePercent.ToString()),
                    new("ram_total_mb",   si.RamTotalMb.ToString()),
                    new("ram_free_mb",    si.RamFreeMb.ToString()),
                    new("disk_total_gb",  si.DiskTotalGb.ToString()),
                    new("disk_free_gb",   si.DiskFreeGb.ToString()),
                    new("uptime_min",     si.UptimeMinutes.ToString()),
                    new("client_ip",      si.LocalIp),
                    new("client_ver",     CurrentVer),
                });
            }
            catch { /* liveness is best-effort; never surface this */ }
        }

        /// <summary>
        /// GET action=version (JSON): version / download_url / installer_url /
        /// sha256 / changelog / force_update.
        /// Returns null on any network/parse failure — caller treats that as "no
        /// update info available right now," never an error state.
        /// </summary>
        public static async Task<VersionInfo?> CheckVersionAsync(string hw = "")
        {
            try
            {
                // hw is escaped and added only when non-empty. GetStringAsync throws on a
                // non-success status, so such a reply also returns null.
                var json = await Http.GetStringAsync(VersionUrl + (hw.Length > 0 ? "&hw=" + Uri.EscapeDataString(hw) : ""));
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                static string S(JsonElement r, string k) =>
                    r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                return new VersionInfo
                {
                    Version      = S(root, "version"),
                    DownloadUrl  = S(root, "download_url"),
                    InstallerUrl = S(root, "installer_url"),
                    Sha256       = S(root, "sha256").ToLowerInvariant(),
                    Changelog    = S(root, "changelog"),
                    ForceUpdate  = root.TryGetProperty("force_update", out var f) && f.ValueKind == JsonValueKind.True,
                };
            }
            catch
            {
                return null;
            }
        }
    }
}
