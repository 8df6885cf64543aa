using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HelpdeskServerStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalteZa.Tests
{
    /// <summary>The server stand-in on a loopback port, with GALTEZA_SERVER pointing at it.</summary>
    public sealed class Server
    {
        public static readonly Server Shared = new Server();
        public readonly string Data = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galteza-" + Guid.NewGuid().ToString("N"))).FullName, "data.json");
        public readonly string Base;
        public readonly SystemInfo Si;
        readonly HelpdeskServer _server;
        readonly StringBuilder _out = new StringBuilder();
        readonly string _original;

        Server()
        {
            _original = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            File.WriteAllText(Data, _original);
            Base = "http://127.0.0.1:" + FreePort();
            Environment.SetEnvironmentVariable("GALTEZA_SERVER", Base);
            Console.SetOut(new Tee(Console.Out, _out));
            _server = new HelpdeskServer(Data);
            _server.Start(Base + "/");
            SystemInfo? si = null;
            Ui.Run(() => si = new SystemInfo());
            Si = si!;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>What the program and the stand-ins printed since the mark.</summary>
        public string Output(int mark = 0) { lock (_out) return _out.ToString(mark, _out.Length - mark); }
        public int Mark() { lock (_out) return _out.Length; }

        public void Edit(Action<JsonNode> change)
        {
            var d = JsonNode.Parse(_original)!;
            change(d);
            File.WriteAllText(Data, d.ToJsonString());
        }

        public JsonNode Company(int i) => JsonNode.Parse(_original)!["companies"]![i]!;

        /// <summary>A config chosen for company i of the data file, as the setup wizard leaves it.</summary>
        public Config Cfg(int i = 0) => new Config
        {
            FullName = "Test User", SetupDone = true, CompanyId = (int)Company(i)["id"]!,
            CompanyName = (string)Company(i)["name"]!, ApiToken = (string)Company(i)["token"]!,
        };

        public async Task<Config> Enrolled()
        {
            var cfg = Cfg();
            Assert.True(await DeviceAuth.EnrollAsync(cfg, Si));
            return cfg;
        }

        public void Reset() => File.WriteAllText(Data, _original);

        sealed class Tee : TextWriter
        {
            readonly TextWriter _a; readonly StringBuilder _b;
            public Tee(TextWriter a, StringBuilder b) { _a = a; _b = b; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c) { lock (_b) _b.Append(c); }
            public override void Write(string? s) { lock (_b) _b.Append(s); }
            public override void WriteLine(string? s) { lock (_b) _b.Append(s).Append('\n'); _a.WriteLine(s); }
        }
    }

    /// <summary>
    /// Runs WinForms code on one UI thread for the whole run: Mono's WinForms posts every
    /// continuation to the thread that first made its synchronisation context.
    /// </summary>
    public static class Ui
    {
        static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();

        static Ui()
        {
            var t = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                while (true)
                {
                    if (Jobs.TryTake(out var job, 10)) job();
                    Application.DoEvents();
                }
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action body)
        {
            Exception? err = null;
            using var done = new ManualResetEventSlim();
            Jobs.Add(() => { try { body(); } catch (Exception e) { err = e; } finally { done.Set(); } });
            done.Wait();
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        public static bool Pump(Func<bool> done, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        /// <summary>Acts on the first form of type T (with this title, if given) that opens, from inside its modal loop.</summary>
        public static void WhenOpen<T>(Action<T> act, string? title = null) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (title == null || x.Text == title));
                if (f == null) return;
                timer.Stop();
                act(f);
            };
            timer.Start();
        }

        /// <summary>Whether a window (a tray balloon among them) shows this text.</summary>
        public static bool Shown(string text) => Application.OpenForms.OfType<Form>().Any(f => f.Visible && f.Text == text);

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

        public static void Click(object form, string button) => Field<Button>(form, button).PerformClick();

        /// <summary>
        /// Installs a RustDesk whose program only leaves a mark: under Mono the Program Files
        /// folders read as "", so the usual install folder is taken from the current folder.
        /// </summary>
        public static string FakeRustDesk()
        {
            var dir = Path.Combine(Path.GetTempPath(), "galteza-tools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "RustDesk"));
            var exe = Path.Combine(dir, "RustDesk", "rustdesk.exe");
            File.WriteAllText(exe, "#!/bin/sh\necho started > \"$(dirname \"$0\")/started\"\n");
            System.Diagnostics.Process.Start("chmod", "+x " + exe)!.WaitForExit();
            Environment.CurrentDirectory = dir;
            return Path.Combine(dir, "RustDesk", "started");
        }
    }
}
