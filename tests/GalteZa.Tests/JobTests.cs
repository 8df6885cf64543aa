using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace GalteZa.Tests
{
    public class SetupWizardTests
    {
        readonly Server s = Server.Shared;

        [Fact]
        public void NameAndCompanyCodeReachTheConfig()
        {
            var cfg = new Config();
            Ui.Run(() =>
            {
                using var f = new SetupForm(cfg, s.Si);
                f.Show();
                Ui.Field<TextBox>(f, "_txtName").Text = " Sara Ahmadi ";
                Ui.Click(f, "_btnNext");
                // A company found for one code is not kept once the code is edited.
                Ui.Field<TextBox>(f, "_txtCode").Text = "alb-02";
                Ui.Click(f, "_btnSearch");
                Assert.True(Ui.Pump(() => Ui.Field<IdentifyResult?>(f, "_company") != null));
                Ui.Field<TextBox>(f, "_txtCode").Text = "zag-01";
                Ui.Click(f, "_btnNext");
                Assert.True(Ui.Pump(() => Ui.Field<int>(f, "_step") == 2));
                Ui.Click(f, "_btnNext");
                Assert.Equal(DialogResult.OK, f.DialogResult);
            });
            var saved = Config.Load();
            Assert.True(saved.SetupDone);
            Assert.Equal("Sara Ahmadi", saved.FullName);
            Assert.Equal(1, saved.CompanyId);
            Assert.Equal((string)s.Company(0)["token"]!, saved.ApiToken);
        }

        [Fact]
        public void CodeTheServerLacksLeavesNoCompanyChosen()
        {
            var cfg = new Config();
            Ui.Run(() =>
            {
                using var f = new SetupForm(cfg, s.Si);
                f.Show();
                Ui.Field<TextBox>(f, "_txtName").Text = "Sara";
                Ui.Click(f, "_btnNext");
                Ui.Field<TextBox>(f, "_txtCode").Text = "NOPE-99";
                Ui.Click(f, "_btnSearch");
                Assert.True(Ui.Pump(() => Ui.Field<Label>(f, "_resultLabel").Text.StartsWith("شرکت شناسایی نشد")));
                Assert.Null(Ui.Field<IdentifyResult?>(f, "_company"));
            });
            Assert.Equal(0, cfg.CompanyId);
            Assert.Equal("", cfg.ApiToken);
        }
    }

    public class MainWindowTests
    {
        readonly Server s = Server.Shared;

        [Fact]
        public void LoadsTheTicketPageAndHidesTheOverlay()
        {
            int mark = s.Mark();
            Ui.Run(() =>
            {
                using var f = new MainForm(s.Cfg(), s.Si);
                f.Show();
                Assert.True(Ui.Pump(() => !Ui.Field<Panel>(f, "_loadOverlay").Visible));
                var web = Ui.Field<WebView2>(f, "_webView");
                Assert.StartsWith(s.Base + "/ticket_client.php?token=", web.CoreWebView2.Source);
                Assert.Contains((string)s.Company(0)["name"]!, web.Controls[0].Text);
                Assert.True(f.PageTrusted);
            });
            Assert.Contains("window._qualefen_diag=", s.Output(mark));
            Assert.Contains("_qualefen_rd_bar", s.Output(mark));
        }

        [Fact]
        public void ForcedUpdateInsertsTheBannerAndTheDimmingLayer()
        {
            s.Edit(d => { d["version"]!["version"] = "9.9.9"; d["version"]!["force_update"] = true; });
            int mark = s.Mark();
            try
            {
                Ui.Run(() =>
                {
                    using var f = new MainForm(s.Cfg(), s.Si);
                    f.Show();
                    Assert.True(Ui.Pump(() => s.Output(mark).Contains("id=updov"), 20000));
                });
                var script = s.Output(mark).Split('\n').First(l => l.Contains("id=updov"));
                // The template holds the banner, then the layer; both are inserted, not its first child alone.
                Assert.Contains("insertBefore(_t.content,document.body.firstChild)", script);
            }
            finally { s.Reset(); }
        }

        [Fact]
        public void ServerThatRefusesShowsTheRetryOverlay()
        {
            var cfg = s.Cfg();
            cfg.ApiToken = "no-such-token";
            Ui.Run(() =>
            {
                using var f = new MainForm(cfg, s.Si);
                f.Show();
                Assert.True(Ui.Pump(() => Ui.Field<Button>(f, "_retryBtn").Visible));
                Assert.True(Ui.Field<Panel>(f, "_loadOverlay").Visible);
            });
        }
    }

    public class SettingsTests
    {
        readonly Server s = Server.Shared;

        [Fact]
        public async Task TrayMenuSettingsSwitchesTheCompanyWipesTheOldKeyAndEnrollsAgain()
        {
            var cfg = await s.Enrolled();
            var oldKey = cfg.DeviceKeyEnc;
            var token2 = (string)s.Company(1)["token"]!;
            Ui.Run(() =>
            {
                using var f = new MainForm(cfg, s.Si);
                f.Show();
                Assert.True(Ui.Pump(() => !Ui.Field<Panel>(f, "_loadOverlay").Visible));
                Ui.WhenOpen<SettingsForm>(d =>
                {
                    Ui.Field<TextBox>(d, "_txtCode").Text = "alb-02";
                    Ui.Click(d, "_btnSearch");
                    Assert.True(Ui.Pump(() => Ui.Field<IdentifyResult?>(d, "_company") != null));
                    Ui.Click(d, "_btnSave");
                });
                Ui.Field<ContextMenuStrip>(f, "_trayMenu").Items[1].PerformClick();   // تنظیمات
                Assert.Equal(2, cfg.CompanyId);
                Assert.NotEqual(oldKey, cfg.DeviceKeyEnc);
                var web = Ui.Field<WebView2>(f, "_webView");
                Assert.True(Ui.Pump(() => web.CoreWebView2.Source.Contains("token=" + token2) && !Ui.Field<Panel>(f, "_loadOverlay").Visible));
            });
            Assert.True(Ui.Pump(() => DeviceAuth.HasDevice(cfg), 20000));
            Assert.Contains("[helpdesk] enroll token=" + token2, s.Output());
            Assert.Equal(2, Config.Load().CompanyId);
        }

        [Fact]
        public void SavingWithoutTheWebView2RuntimeKeepsTheLoadingOverlay()
        {
            var cfg = s.Cfg();
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/no-webview2-runtime");
            try
            {
                Ui.Run(() =>
                {
                    bool error = false;
                    Ui.WhenOpen<Form>(m => { error = true; m.Close(); }, "خطای WebView2");
                    using var f = new MainForm(cfg, s.Si);
                    f.Show();
                    Assert.True(Ui.Pump(() => error));
                    Ui.WhenOpen<SettingsForm>(d => Ui.Click(d, "_btnSave"));
                    Ui.Field<ContextMenuStrip>(f, "_trayMenu").Items[1].PerformClick();   // تنظیمات
                    Assert.True(Ui.Field<Panel>(f, "_loadOverlay").Visible);
                    Assert.Contains(cfg.CompanyName, f.Text);
                });
            }
            finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
        }

        [Fact]
        public void ACodeEditedAfterItsSearchSwitchesNoCompany()
        {
            var cfg = s.Cfg();
            Ui.Run(() =>
            {
                using var d = new SettingsForm(cfg, s.Si);
                d.Show();
                Ui.Field<TextBox>(d, "_txtCode").Text = "alb-02";
                Ui.Click(d, "_btnSearch");
                Assert.True(Ui.Pump(() => Ui.Field<IdentifyResult?>(d, "_company") != null));
                Ui.Field<TextBox>(d, "_txtCode").Text = "zag-01";
                Ui.Click(d, "_btnSave");
            });
            Assert.Equal(1, cfg.CompanyId);
            Assert.Equal((string)s.Company(0)["token"]!, cfg.ApiToken);
        }
    }

    public class BridgeTests
    {
        readonly Server s = Server.Shared;

        /// <summary>Runs body with the bridge of a main window that shows the server's page.</summary>
        void OnServerPage(Action<MainForm, JsBridge> body, Config? cfg = null) => Ui.Run(() =>
        {
            using var f = new MainForm(cfg ?? s.Cfg(), s.Si);
            f.Show();
            Assert.True(Ui.Pump(() => !Ui.Field<Panel>(f, "_loadOverlay").Visible));
            body(f, Ui.Field<JsBridge>(f, "_bridge"));
        });

        [Fact]
        public void EveryCallRefusesOnAPageOfAnotherOrigin()
        {
            var started = Ui.FakeRustDesk();
            int diags = 0;
            s.Si.NetDiagReady += () => diags++;
            OnServerPage((f, b) =>
            {
                Ui.Field<WebView2>(f, "_webView").CoreWebView2.Navigate("http://127.0.0.1:" + Server.FreePort() + "/");
                Assert.False(f.PageTrusted);
                int mark = s.Mark();
                var before = Application.OpenForms.OfType<Form>().ToList();
                Assert.Equal("{}", b.client_caps());
                Assert.Equal("{}", b.get_diag());
                b.open_settings();
                b.show_notification("t", "b");
                b.open_remote_tool("rustdesk");
                b.refresh_diag();
                b.take_screenshot("x");
                b.install_update();
                Ui.Pump(() => false, 1500);
                Assert.Empty(Application.OpenForms.OfType<Form>().Except(before));
                Assert.DoesNotContain("_qualefen_screenshot", s.Output(mark));
            });
            Assert.False(File.Exists(started));
            Assert.Equal(0, diags);
        }

        [Fact]
        public void ClientCapsAndDiagGiveTheirFields()
        {
            OnServerPage((f, b) =>
            {
                var caps = JsonNode.Parse(b.client_caps())!;
                Assert.Equal("3.3.0", (string)caps["ver"]!);
                Assert.Contains("screenshot", caps["caps"]!.AsArray().Select(x => (string)x!));
                Assert.Equal("light", (string)caps["theme"]!);
                Assert.Null(caps["update"]);
                Assert.Equal(new[] { "anydesk", "dorsandesk", "rustdesk" }, caps["remote"]!.AsObject().Select(kv => kv.Key).OrderBy(k => k));
                var diag = JsonNode.Parse(b.get_diag())!;
                foreach (var k in new[] { "windows", "cpu", "ram", "disk", "uptime", "screen", "computer", "user", "local_ip", "net" })
                    Assert.NotNull(diag[k]);
                Assert.Contains("GB", (string)diag["ram"]!);
            });
        }

        [Fact]
        public void CallsDoTheirWorkOnTheServersPage()
        {
            var started = Ui.FakeRustDesk();
            int diags = 0;
            s.Si.NetDiagReady += () => diags++;
            OnServerPage((f, b) =>
            {
                bool settings = false;
                Ui.WhenOpen<SettingsForm>(x => { settings = true; x.Close(); });
                b.open_settings();
                Assert.True(Ui.Pump(() => settings));

                b.open_remote_tool("rustdesk");
                Assert.True(Ui.Pump(() => File.Exists(started)));

                b.show_notification("عنوان", "متن");
                Assert.True(Ui.Pump(() => Ui.Shown("متن")));

                int mark = s.Mark();
                b.refresh_diag();
                Assert.True(Ui.Pump(() => diags > 0 && s.Output(mark).Contains("window._qualefen_diag=")));

                Ui.WhenOpen<ScreenshotForm>(x => x.DialogResult = DialogResult.OK);
                b.take_screenshot("ticket-7");
                Assert.True(Ui.Pump(() => s.Output(mark).Contains("window._qualefen_screenshot=")));
                var shot = s.Output(mark).Split('\n').First(l => l.Contains("window._qualefen_screenshot="));
                Assert.Contains("\"target\":\"ticket-7\"", shot);
                Assert.Contains("data:image/jpeg;base64,", shot);
            });
        }

        [Fact]
        public void InstallUpdateFallsBackWhenInAppIsNotAllowed()
        {
            s.Edit(d => d["version"]!["version"] = "9.9.9");
            try
            {
                OnServerPage((f, b) =>
                {
                    Assert.True(Ui.Pump(() => f.UpdateInfo() != null, 20000));
                    var caps = JsonNode.Parse(b.client_caps())!;
                    Assert.Equal("9.9.9", (string)caps["update"]!["version"]!);
                    Assert.False((bool)caps["update"]!["in_app"]!);
                    b.install_update();
                    Assert.True(Ui.Pump(() => Ui.Shown("آپدیت درون‌برنامه‌ای برای این نسخه فعال نیست")));
                    Assert.False(Ui.Field<Panel>(f, "_loadOverlay").Visible);
                });
            }
            finally { s.Reset(); }
        }
    }

    public class RemoteToolsTests
    {
        [Fact]
        public void UnknownKeyStartsNothingAndTheStatusHasTheThreeKeys()
        {
            var started = Ui.FakeRustDesk();
            RemoteToolsHelper.OpenTool("RustDesk/rustdesk.exe");
            RemoteToolsHelper.OpenTool("notepad");
            Thread.Sleep(500);
            Assert.False(File.Exists(started));
            Assert.Equal((true, false, false), RemoteToolsHelper.GetStatus());
            var map = RemoteToolsHelper.StatusMap();
            Assert.Equal(new[] { "anydesk", "dorsandesk", "rustdesk" }, map.Keys.OrderBy(k => k));
            Assert.True(map["rustdesk"]);
        }
    }

    public class EnrollmentTests
    {
        readonly Server s = Server.Shared;

        [Fact]
        public async Task StoresAProtectedKeyClearsTheTokenAndTheTicketUrlCarriesSmOnly()
        {
            var cfg = s.Cfg();
            Assert.True(await DeviceAuth.EnrollAsync(cfg, s.Si));
            var key = DeviceAuth.DeviceKey(cfg);
            Assert.Equal(43, key.Length);
            Assert.DoesNotContain(key, Encoding.UTF8.GetString(Convert.FromBase64String(cfg.DeviceKeyEnc)));
            Assert.Equal("", cfg.ApiToken);
            Assert.True(cfg.DeviceId > 0);
            var url = ApiClient.BuildTicketUrl(cfg, s.Si);
            Assert.StartsWith(s.Base + "/ticket_client.php?sm=1&company_id=1&", url);
            Assert.DoesNotContain("token=", url);
        }

        [Fact]
        public async Task RevokedDeviceIsWipedOnItsNextCallAndRejectedFiresOnce()
        {
            var a = await s.Enrolled();
            var b = await s.Enrolled();
            var fired = new List<string>();
            Action<string> onRejected = e => fired.Add(e);
            DeviceAuth.ResetRejected();
            DeviceAuth.Rejected += onRejected;
            s.Edit(d => d["revoked_devices"] = new JsonArray(a.DeviceId, b.DeviceId));
            try
            {
                Assert.Null(await DeviceAuth.PortalSessionAsync(a, s.Si));
                await ApiClient.HeartbeatAsync(b, s.Si);
                Assert.False(DeviceAuth.HasDevice(a));
                Assert.False(DeviceAuth.HasDevice(b));
                Assert.Equal(0, a.DeviceId);
                Assert.Equal(new[] { "revoked" }, fired);
            }
            finally { DeviceAuth.Rejected -= onRejected; s.Reset(); }
        }
    }

    public class ServerCallTests
    {
        readonly Server s = Server.Shared;

        [Fact]
        public async Task IdentifyFindsACompanyByCode()
        {
            var r = await ApiClient.IdentifyAsync(s.Si, "ALB-02");
            Assert.Equal(2, r!.CompanyId);
            Assert.Equal((string)s.Company(1)["token"]!, r.ApiToken);
            Assert.Equal("manual_code", r.MatchMethod);
        }

        [Fact]
        public async Task PortalSessionIsA43CharacterSession()
        {
            Assert.Equal(43, (await DeviceAuth.PortalSessionAsync(await s.Enrolled(), s.Si))!.Length);
        }

        [Fact]
        public async Task HeartbeatSendsTheResourceSnapshot()
        {
            var cfg = await s.Enrolled();
            int mark = s.Mark();
            await ApiClient.HeartbeatAsync(cfg, s.Si);
            var line = s.Output(mark).Split('\n').Single(l => l.StartsWith("[helpdesk] heartbeat "));
            var f = line.Split(' ').Skip(2).Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            Assert.Equal(s.Si.HardwareId, f["hardware_id"]);
            Assert.True(int.Parse(f["ram_total_mb"]) > 0);
            Assert.True(long.Parse(f["uptime_min"]) > 0);
        }

        [Fact]
        public async Task AlertsAreFetchedAndAnAckedOneIsNotSentAgain()
        {
            var cfg = await s.Enrolled();
            s.Edit(d => d["alerts"] = JsonNode.Parse("[{\"id\":5,\"kind\":\"message\",\"title\":\"Hi\"},{\"id\":6,\"kind\":\"reboot\"}]"));
            try
            {
                var poll = await ApiClient.FetchAlertsAsync(cfg, s.Si);
                Assert.True(poll!.Ok);
                Assert.Equal(30, poll.Poll);
                Assert.Equal("Hi", Assert.Single(poll.Alerts).Title);
                Assert.Equal("", await ApiClient.AckAlertAsync(cfg, s.Si, 5, "seen"));
                Assert.Empty((await ApiClient.FetchAlertsAsync(cfg, s.Si))!.Alerts);
            }
            finally { s.Reset(); }
        }

        [Fact]
        public async Task VersionCheckReadsTheServersVersion()
        {
            s.Edit(d => d["version"] = JsonNode.Parse("{\"version\":\"3.4.0\",\"download_url\":\"https://support.helpdesk.example/d\",\"sha256\":\"AB12\",\"force_update\":true}"));
            try
            {
                var v = await ApiClient.CheckVersionAsync("hw1");
                Assert.Equal("3.4.0", v!.Version);
                Assert.Equal("ab12", v.Sha256);
                Assert.True(v.ForceUpdate);
                Assert.Equal("", v.InstallerUrl);
            }
            finally { s.Reset(); }
        }
    }

    public class ConfigTests
    {
        [Fact]
        public void SnakeCasePythonConfigMigratesOnceAndIsSavedInTheCurrentForm()
        {
            Directory.CreateDirectory(Config.AppDataDir);
            File.WriteAllText(Config.ConfigFile, "{\"full_name\":\"Reza\",\"company_id\":3,\"api_token\":\"t3\",\"setup_done\":true}");
            var cfg = Config.Load();
            Assert.Equal("Reza", cfg.FullName);
            Assert.Equal(3, cfg.CompanyId);
            Assert.True(cfg.SetupDone);
            var saved = File.ReadAllText(Config.ConfigFile);
            Assert.Contains("\"FullName\": \"Reza\"", saved);
            Assert.DoesNotContain("full_name", saved);
        }
    }

    public class OfflineQrTests
    {
        readonly Server s = Server.Shared;

        static string Sign(string secret, string d)
        {
            using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            return Convert.ToBase64String(h.ComputeHash(Encoding.ASCII.GetBytes(d))).TrimEnd('=').Replace('+', '-').Replace('/', '_').Substring(0, 22);
        }

        [Fact]
        public async Task TheLinkIsSignedWithTheSecretInUse()
        {
            var cfg = s.Cfg();
            var url = OfflineQr.BuildUrl(cfg, s.Si, "n")!;
            var q = System.Web.HttpUtility.ParseQueryString(new Uri(url).Query);
            Assert.Equal(Sign(cfg.ApiToken, q["d"]!), q["s"]);

            Assert.True(await DeviceAuth.EnrollAsync(cfg, s.Si));
            q = System.Web.HttpUtility.ParseQueryString(new Uri(OfflineQr.BuildUrl(cfg, s.Si, "n")!).Query);
            Assert.Equal(Sign(DeviceAuth.SosSecret(cfg), q["d"]!), q["s"]);
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(q["d"]!.Replace('-', '+').Replace('_', '/').PadRight((q["d"]!.Length + 3) / 4 * 4, '=')));
            Assert.Contains("\"k\":2,\"i\":" + cfg.DeviceId, json);
        }

        [Fact]
        public void RenderDrawsAModuleGrid()
        {
            using var bmp = OfflineQr.Render("https://support.helpdesk.example/sos.php?d=x", 300);
            bool Black(int x, int y) => bmp.GetPixel(x, y).ToArgb() == Color.Black.ToArgb();
            int q = 0;
            while (!Black(q, q)) q++;
            int scale = q / 4;                            // a quiet zone of 4 modules
            Assert.Equal(0, bmp.Width % scale);
            Assert.True(Black(q, q));                     // the finder pattern
            Assert.False(Black(q + scale, q + scale));    // its white ring
            Assert.True(Black(q + 3 * scale, q + 3 * scale)); // its centre
        }
    }

    public class UpdaterTests
    {
        static VersionInfo V(string url, int sha = 64) => new VersionInfo { Version = "3.4.0", InstallerUrl = url, Sha256 = new string('a', sha) };

        [Fact]
        public void CanInstallInAppNeedsATrustedHttpsUrlAndAFullHash()
        {
            Assert.True(Updater.CanInstallInApp(V("https://support.helpdesk.example/setup.exe")));
            Assert.False(Updater.CanInstallInApp(V("http://support.helpdesk.example/setup.exe")));
            Assert.False(Updater.CanInstallInApp(V("https://evil.example/setup.exe")));
            Assert.False(Updater.CanInstallInApp(V("https://support.helpdesk.example/setup.exe", 63)));
        }

        [Fact]
        public async Task DownloadRefusesAnUntrustedUrl()
        {
            var (path, error) = await Updater.DownloadAsync(V(Server.Shared.Base + "/setup.exe"), _ => throw new Exception("no progress"));
            Assert.Null(path);
            Assert.NotEqual("", error);
        }
    }
}
