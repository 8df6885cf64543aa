/*
 * STAND-IN for the helpdesk server, written from the client's calls in src/ApiClient.cs. An
 * HttpListener program: `HelpdeskServer.exe <prefix> <data.json>`, e.g. http://127.0.0.1:80/.
 * It serves /ticket_client.php (an HTML page showing the values it was given), the actions of
 * /api/client_info.php (identify, enroll, portal_session, alerts, alert_ack, heartbeat, version)
 * and GET / (the caller's address, for the public-IP lookup). Companies, version info, queued
 * alerts and revoked device ids come from the JSON data file, read on every request. Enrolled
 * devices (key, emergency secret, company, hardware id, the nonce and token they enrolled with) are
 * kept in devices.json beside the data file: read at start, written on each enrollment; deleting it
 * forgets them all. Acknowledgements live in memory. Each request's action and fields are printed
 * to standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace HelpdeskServerStub
{
    public class HelpdeskServer
    {
        class Device { public int Id, CompanyId; public string Key = "", Sos = "", HardwareId = "", Nonce = "", Token = ""; }

        static readonly JsonSerializerOptions DeviceJson = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        readonly string _dataFile, _devicesFile;
        readonly HttpListener _listener = new HttpListener();
        readonly object _lock = new object();
        readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();      // key → device
        readonly HashSet<string> _acks = new HashSet<string>();                                // "device/alert id"

        public HelpdeskServer(string dataFile)
        {
            _dataFile = dataFile;
            _devicesFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, "devices.json");
            if (File.Exists(_devicesFile))
                foreach (var d in JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(_devicesFile), DeviceJson)!) _devices[d.Key] = d;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2) { Console.Error.WriteLine("usage: HelpdeskServer <prefix> <data.json>"); Environment.Exit(2); }
            new HelpdeskServer(args[1]).Start(args[0]);
            Console.WriteLine("[helpdesk] listening on " + args[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        public void Stop() { try { _listener.Stop(); _listener.Close(); } catch { } }

        void Handle(HttpListenerContext ctx)
        {
            int status = 200; string type = "application/json; charset=utf-8"; string body;
            try
            {
                var req = ctx.Request;
                var f = Fields(req);
                var path = req.Url.AbsolutePath;
                var data = JsonNode.Parse(File.ReadAllText(_dataFile))!;
                if (path == "/")
                {
                    Log("public_ip", f);
                    type = "text/plain"; body = req.RemoteEndPoint.Address.ToString();
                }
                else if (path == "/ticket_client.php")
                {
                    Log("ticket_page", f);
                    type = "text/html; charset=utf-8";
                    (status, body) = TicketPage(data, f);
                }
                else if (path == "/api/client_info.php")
                {
                    var action = req.QueryString["action"] ?? "";
                    Log(action, f);
                    body = Action(action, data, f, req.Headers["X-QUALEFEN-Device-Key"] ?? "").ToJsonString();
                }
                else { status = 404; body = "{\"ok\":false,\"error\":\"not_found\"}"; }
            }
            catch (Exception ex) { status = 500; body = "{\"ok\":false,\"error\":\"server\"}"; Console.WriteLine("[helpdesk] error " + ex.Message); }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        static Dictionary<string, string> Fields(HttpListenerRequest req)
        {
            var f = new Dictionary<string, string>();
            void Add(System.Collections.Specialized.NameValueCollection c)
            {
                foreach (string? k in c) if (k != null && k != "action") f[k] = c[k] ?? "";
            }
            Add(req.QueryString);
            if (req.HasEntityBody)
            {
                using var r = new StreamReader(req.InputStream, Encoding.UTF8);
                Add(System.Web.HttpUtility.ParseQueryString(r.ReadToEnd()));
            }
            return f;
        }

        static void Log(string action, Dictionary<string, string> f) =>
            Console.WriteLine("[helpdesk] " + action + " " + string.Join(" ", f.Select(kv => kv.Key + "=" + kv.Value)));

        static string Get(Dictionary<string, string> f, string k) => f.TryGetValue(k, out var v) ? v : "";

        static JsonObject Err(string e) => new JsonObject { ["ok"] = false, ["error"] = e };

        static JsonObject? CompanyBy(JsonNode data, string field, string value)
        {
            if (value.Length == 0) return null;
            foreach (var c in data["companies"]?.AsArray() ?? new JsonArray())
                if (c is JsonObject o && string.Equals(o[field]?.ToString() ?? "", value, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        static string Secret()
        {
            var b = new byte[32];
            using (var g = RandomNumberGenerator.Create()) g.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');   // 43 characters
        }

        (int, string) TicketPage(JsonNode data, Dictionary<string, string> f)
        {
            JsonObject? company;
            if (Get(f, "sm") == "1")
            {
                Device? d;
                lock (_lock) d = _devices.Values.LastOrDefault(x => x.HardwareId == Get(f, "hardware_id"));
                if (d == null) return (403, "<html><body><h1>403</h1>no device for this hardware id</body></html>");
                company = CompanyBy(data, "id", d.CompanyId.ToString());
            }
            else company = CompanyBy(data, "token", Get(f, "token"));
            if (company == null) return (403, "<html><body><h1>403</h1>unknown company</body></html>");
            var sb = new StringBuilder("<html><head><meta charset='utf-8'><title>ticket</title></head><body dir='rtl'>");
            sb.Append("<h1>").Append(WebUtility.HtmlEncode((string?)company["name"] ?? "")).Append("</h1><table>");
            foreach (var kv in f)
                sb.Append("<tr><td>").Append(WebUtility.HtmlEncode(kv.Key)).Append("</td><td>")
                  .Append(WebUtility.HtmlEncode(kv.Value)).Append("</td></tr>");
            return (200, sb.Append("</table><div class='main-col'></div></body></html>").ToString());
        }

        JsonNode Action(string action, JsonNode data, Dictionary<string, string> f, string key)
        {
            switch (action)
            {
                case "identify":
                    {
                        var c = CompanyBy(data, "code", Get(f, "manual_code").ToUpperInvariant());
                        if (c == null) return new JsonObject { ["ok"] = false };
                        return new JsonObject
                        {
                            ["ok"] = true, ["company_id"] = (int?)c["id"], ["company_name"] = (string?)c["name"],
                            ["api_token"] = (string?)c["token"], ["match_method"] = "manual_code",
                        };
                    }
                case "enroll": return Enroll(data, f);
                case "version": return data["version"]?.DeepClone() ?? Err("no_version");
            }
            // Device-authenticated actions: a device key in the header, or the legacy company token.
            Device? dev = null;
            if (key.Length > 0)
            {
                lock (_lock) _devices.TryGetValue(key, out dev);
                if (dev == null) return Err("invalid_key");
                foreach (var r in data["revoked_devices"]?.AsArray() ?? new JsonArray())
                    if ((int?)r == dev.Id) return Err("revoked");
            }
            else if (CompanyBy(data, "token", Get(f, "token")) == null) return Err("invalid_token");
            string who = dev != null ? "d" + dev.Id : "h" + Get(f, "hardware_id");
            switch (action)
            {
                case "portal_session":
                    return dev == null ? Err("invalid_key") : new JsonObject { ["ok"] = true, ["session"] = Secret() };
                case "heartbeat":
                    return new JsonObject { ["ok"] = true };
                case "alerts":
                    {
                        var list = new JsonArray();
                        foreach (var a in data["alerts"]?.AsArray() ?? new JsonArray())
                        {
                            bool acked;
                            lock (_lock) acked = _acks.Contains(who + "/" + a?["id"]?.ToJsonString());
                            if (!acked) list.Add(a?.DeepClone());
                        }
                        return new JsonObject { ["ok"] = true, ["poll"] = (int?)data["poll"] ?? 30, ["alerts"] = list };
                    }
                case "alert_ack":
                    {
                        var a = (data["alerts"]?.AsArray() ?? new JsonArray())
                            .FirstOrDefault(x => x?["id"]?.ToJsonString() == Get(f, "id"));
                        if (a == null) return Err("unknown_id");
                        var st = (string?)a["status"] ?? "";
                        if (st is "expired" or "cancelled") return Err(st);
                        lock (_lock) _acks.Add(who + "/" + Get(f, "id"));
                        return new JsonObject { ["ok"] = true };
                    }
            }
            return Err("unknown_action");
        }

        JsonNode Enroll(JsonNode data, Dictionary<string, string> f)
        {
            string token = Get(f, "token"), hw = Get(f, "hardware_id"), nonce = Get(f, "nonce");
            var c = CompanyBy(data, "token", token);
            if (c == null) return Err("invalid_token");
            if (hw.Length == 0 || nonce.Length == 0) return Err("bad_request");
            lock (_lock)
            {
                var d = _devices.Values.FirstOrDefault(x => x.Nonce == nonce);
                if (d != null && (d.Token != token || d.HardwareId != hw)) return Err("nonce_used");
                if (d == null)
                {
                    d = new Device { Id = _devices.Count + 1, CompanyId = (int?)c["id"] ?? 0, Key = Secret(), Sos = Secret(), HardwareId = hw, Nonce = nonce, Token = token };
                    _devices[d.Key] = d;
                    File.WriteAllText(_devicesFile, JsonSerializer.Serialize(_devices.Values.ToList(), DeviceJson));
                }
                return new JsonObject
                {
                    ["ok"] = true, ["company_id"] = d.CompanyId, ["device_id"] = d.Id,
                    ["device_key"] = d.Key, ["sos_secret"] = d.Sos,
                };
            }
        }
    }
}
