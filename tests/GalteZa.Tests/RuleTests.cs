/*
 * Tests how ClientAlert.From accepts, rejects, normalises and clamps alert JSON, and how ApiClient
 * acks alerts, checks URLs and authenticates heartbeats. The ApiClient tests share the single
 * Server.Shared stub, so they share its data file, its captured console output and the
 * GALTEZA_SERVER variable. A test that edits the data file or the variable restores both in a
 * finally block so that later tests see the original data. The heartbeat test relies on the stub's
 * printed lines, read back from a mark taken just before the call.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;

namespace GalteZa.Tests
{
    public class ClientAlertRuleTests
    {
        /// <summary>
        /// Parses the text and passes its root element to ClientAlert.From, where null means the
        /// alert was rejected.
        /// </summary>
        static ClientAlert? A(string json)
        {
            using var d = JsonDocument.Parse(json);
            return ClientAlert.From(d.RootElement);
        }

        [Fact]
        public void UnknownKindsAndBadIdsAreDropped()
        {
            Assert.Null(A("{\"id\":1,\"kind\":\"reboot\"}"));
            Assert.Null(A("{\"id\":0,\"kind\":\"message\"}"));
            Assert.Null(A("{\"id\":-3,\"kind\":\"message\"}"));
            // An id is kept only when it is a JSON number above zero, so the string "7" is dropped
            // like 0 and -3.
            Assert.Null(A("{\"id\":\"7\",\"kind\":\"message\"}"));
            Assert.Equal(7, A("{\"id\":7,\"kind\":\"message\"}")!.Id);
        }

        [Fact]
        public void RemoteRequestNeedsAMethodObjectOrTheLegacyDorsanDeskForm()
        {
            // With no method object, only remote_tool "dorsandesk" is accepted, and it becomes
            // launch "dorsandesk", ask id "required", ask password "no".
            Assert.Null(A("{\"id\":1,\"kind\":\"remote_request\",\"remote_tool\":\"anydesk\"}"));
            var legacy = A("{\"id\":1,\"kind\":\"remote_request\",\"remote_tool\":\"dorsandesk\"}")!;
            Assert.Equal(("dorsandesk", "required", "no"), (legacy.Launch, legacy.AskId, legacy.AskPassword));

            // An unrecognised launch and a wrong-case "REQUIRED" both fall back to none/no, and
            // the default tool label is used.
            var odd = A("{\"id\":1,\"kind\":\"remote_request\",\"method\":{\"launch\":\"ssh\",\"ask_id\":\"REQUIRED\",\"ask_password\":\"optional\"}}")!;
            Assert.Equal(("none", "no", "no"), (odd.Launch, odd.AskId, odd.AskPassword));
            Assert.Equal("ابزار اتصال", odd.ToolLabel);

            // Instructions of 620 characters come back cut to 500.
            var m = A("{\"id\":1,\"kind\":\"remote_request\",\"method\":{\"launch\":\"anydesk\",\"ask_id\":\"optional\",\"ask_password\":\"optional\",\"instructions\":\"" + new string('i', 620) + "\"}}")!;
            Assert.Equal(("anydesk", "optional", "optional"), (m.Launch, m.AskId, m.AskPassword));
            Assert.Equal(500, m.Instructions.Length);
        }

        [Fact]
        public void DisplayedTextIsClamped()
        {
            // Title goes from 200 to 150 characters, body from 1500 to 1000, and tool_label from
            // 40 to 30, while an oversized expires_in becomes 0.
            var c = A("{\"id\":1,\"kind\":\"message\",\"title\":\"" + new string('t', 200) + "\",\"body\":\"" + new string('b', 1500)
                + "\",\"tool_label\":\"" + new string('l', 40) + "\",\"expires_in\":99999999999}")!;
            Assert.Equal((150, 1000, 30, 0), (c.Title.Length, c.Body.Length, c.ToolLabel.Length, c.ExpiresIn));
        }
    }

    public class ApiRuleTests
    {
        /// <summary>
        /// Every test here uses the same stub and data file, so any test that edits them must call
        /// Reset.
        /// </summary>
        readonly Server s = Server.Shared;

        [Fact]
        public async Task AckIsEmptyForExpiredOrCancelledElseItGivesTheCode()
        {
            var cfg = await s.Enrolled();
            // Edit rebuilds the data file from the original, with only these two alerts.
            s.Edit(d => d["alerts"] = JsonNode.Parse("[{\"id\":7,\"kind\":\"message\",\"status\":\"expired\"},{\"id\":8,\"kind\":\"message\",\"status\":\"cancelled\"}]"));
            try
            {
                Assert.Equal("", await ApiClient.AckAlertAsync(cfg, s.Si, 7, "seen"));
                Assert.Equal("", await ApiClient.AckAlertAsync(cfg, s.Si, 8, "seen"));
                Assert.Equal("unknown_id", await ApiClient.AckAlertAsync(cfg, s.Si, 99, "seen"));
                // The port was free a moment ago and nothing listens on it, so the call fails and
                // reports "net".
                Environment.SetEnvironmentVariable("GALTEZA_SERVER", "http://127.0.0.1:" + Server.FreePort());
                Assert.Equal("net", await ApiClient.AckAlertAsync(cfg, s.Si, 7, "seen"));
            }
            finally
            {
                // Restores the server address and data file even if an assertion failed.
                Environment.SetEnvironmentVariable("GALTEZA_SERVER", s.Base);
                s.Reset();
            }
        }

        [Fact]
        public void IsTrustedTakesOnlyHttpsOnAListedHost()
        {
            Assert.True(ApiClient.IsTrusted("https://support.helpdesk.example/x"));
            // The host compare ignores case and port.
            Assert.True(ApiClient.IsTrusted("https://WWW.helpdesk.example:8443/x"));
            Assert.False(ApiClient.IsTrusted("http://support.helpdesk.example/x"));
            // Subdomains, look-alike suffixes, a missing scheme and null are all refused.
            Assert.False(ApiClient.IsTrusted("https://a.support.helpdesk.example/x"));
            Assert.False(ApiClient.IsTrusted("https://helpdesk.example.evil.test/x"));
            Assert.False(ApiClient.IsTrusted("support.helpdesk.example"));
            Assert.False(ApiClient.IsTrusted(null));
        }

        [Fact]
        public async Task PostSendsTheDeviceKeyInTheHeaderElseTheTokenInTheBody()
        {
            // Single throws unless exactly one heartbeat line was printed since the mark.
            string Heartbeat(int mark) => s.Output(mark).Split('\n').Single(l => l.StartsWith("[helpdesk] heartbeat "));
            var cfg = s.Cfg();
            int mark = s.Mark();
            await ApiClient.HeartbeatAsync(cfg, s.Si);
            Assert.StartsWith("[helpdesk] heartbeat token=" + cfg.ApiToken + " ", Heartbeat(mark));
            Assert.True((await ApiClient.FetchAlertsAsync(cfg, s.Si))!.Ok);

            // Once enrolled, the heartbeat no longer carries the token, yet fetching alerts still
            // succeeds.
            Assert.True(await DeviceAuth.EnrollAsync(cfg, s.Si));
            mark = s.Mark();
            await ApiClient.HeartbeatAsync(cfg, s.Si);
            Assert.DoesNotContain("token=", Heartbeat(mark));
            Assert.True((await ApiClient.FetchAlertsAsync(cfg, s.Si))!.Ok);
        }
    }
}
