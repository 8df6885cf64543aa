/*
 * The start. Reads the dev-mode switch, loads and normalises the config, has DeviceAuth's changes
 * saved, starts the system probes, runs the setup wizard while setup is not done, then starts
 * enrollment, the once-a-minute heartbeat and the main window.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalteZa
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ApiClient.IsDevMode = Array.IndexOf(args, "--dev") >= 0;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var cfg = Config.Load();
            DeviceAuth.Normalize(cfg);
            // Changed asks callers to persist.
            DeviceAuth.Changed += () => cfg.Save();

            var si = new SystemInfo();
            si.StartCpuMonitoring();
            // MainForm injects the result when NetDiagReady fires.
            _ = Task.Run(() => { si.FetchPublicIp(); si.CollectNetDiag(); });
            Updater.CleanupOld();

            if (!cfg.SetupDone)
            {
                using var setup = new SetupForm(cfg, si);
                if (setup.ShowDialog() != DialogResult.OK) return;
            }

            DeviceAuth.StartEnrollLoop(cfg, si);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await ApiClient.HeartbeatAsync(cfg, si);
                    await Task.Delay(TimeSpan.FromMinutes(1));
                }
            });
            Application.Run(new MainForm(cfg, si));
        }
    }
}
