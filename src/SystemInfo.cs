/*
 * Takes a snapshot of the local Windows machine: OS version, CPU name, memory, drive C:, uptime,
 * screen size, identity, local address and a hashed hardware ID. Most text values are filled by
 * property initializers once at construction, while RamTotalMb, RamFreeMb, DiskTotalGb, DiskFreeGb
 * and UptimeMinutes query the system on each read. Network results come later: FetchPublicIp fills
 * PublicIp, and CollectNetDiag builds a new NetDiag and then raises NetDiagReady. DiagJson
 * serializes whatever is present when it is called, so before those two calls it holds an empty
 * public IP and an empty net object. StartCpuMonitoring keeps CpuUsagePercent current on a
 * background thread.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace GalteZa
{
    public class SystemInfo
    {
        /// <summary>
        /// Sixteen uppercase hex characters set once in the constructor; it stays the same across
        /// runs as long as the MachineGuid registry value can be read.
        /// </summary>
        public string HardwareId { get; }

        /// <summary>رویداد وقتی تشخیص شبکه آماده شد</summary>
        public event Action? NetDiagReady;

        // public IP
        public string PublicIp { get; private set; } = "";
        /// <summary>
        /// These initializers run before the constructor body, which lets BuildHardwareId read
        /// ComputerName and WindowsUser.
        /// </summary>
        public string ComputerName { get; } = System.Net.Dns.GetHostName();
        public string WindowsUser { get; } = Environment.UserName;
        public string AdDomain { get; } = Environment.UserDomainName;
        /// <summary>
        /// OsInfo and WindowsVersion each call GetWindowsVersion separately, so the registry is
        /// read twice and both hold the same text.
        /// </summary>
        public string OsInfo { get; } = GetWindowsVersion();
        public string LocalIp { get; } = GetLocalIp();

        // اطلاعات سخت‌افزاری
        public string WindowsVersion { get; } = GetWindowsVersion();
        /// <summary>
        /// These display strings are fixed at construction and never refresh; the numeric
        /// properties further down give live values.
        /// </summary>
        public string CpuName { get; } = GetCpuName();
        public string RamInfo { get; } = GetRamInfo();
        public string DiskInfo { get; } = GetDiskInfo();
        public string Uptime { get; } = GetUptime();
        public string ScreenRes { get; } = GetScreenRes();
        /// <summary>
        /// CollectNetDiag replaces the whole dictionary instead of changing it, so a reader sees
        /// either the old set or the complete new one.
        /// </summary>
        public Dictionary<string, string> NetDiag { get; private set; } = new();

        public SystemInfo()
        {
            HardwareId = BuildHardwareId();
        }

        // ---- CPU فعلی ----
        [StructLayout(LayoutKind.Sequential)]
        private struct FILETIME { public uint Low; public uint High; }

        /// <summary>
        /// Reports cumulative idle, kernel and user time since boot in 100-nanosecond units, summed
        /// over all processors.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

        /// <summary>
        /// Joins the two 32-bit halves; for example High=1 and Low=5 give 4294967301.
        /// </summary>
        private static long FtLong(FILETIME ft) => ((long)ft.High << 32) | ft.Low;

        /// <summary>
        /// Stays 0 until the first sample completes, about half a second after StartCpuMonitoring,
        /// and is then refreshed about every 30.5 seconds.
        /// </summary>
        public int CpuUsagePercent { get; private set; } = 0;

        /// <summary>محاسبه CPU در ریسمان جدا (fire-and-forget)</summary>
        public void StartCpuMonitoring()
        {
            // Each call starts another thread. IsBackground keeps the loop from holding the
            // process open at exit.
            new Thread(() =>
            {
                while (true)
                {
                    // SampleCpu blocks this thread for 500 ms, so one cycle is that wait plus the
                    // 30 s sleep.
                    CpuUsagePercent = SampleCpu();
                    Thread.Sleep(30_000);
                }
            }) { IsBackground = true }.Start();
        }

        private static int SampleCpu()
        {
            try
            {
                GetSystemTimes(out FILETIME i1, out FILETIME k1, out FILETIME u1);
                Thread.Sleep(500);
                GetSystemTimes(out FILETIME i2, out FILETIME k2, out FILETIME u2);

                // Kernel time already includes idle time, so busy time is kernel plus user minus
                // idle. Example: idle 300, kernel 500, user 200 gives total 700, busy 400 and 57
                // percent.
                long idleD  = FtLong(i2) - FtLong(i1);
                long kernD  = FtLong(k2) - FtLong(k1);
                long userD  = FtLong(u2) - FtLong(u1);
                long total  = kernD + userD;
                // Guards against dividing by zero when no time was counted between the two
                // readings.
                if (total <= 0) return 0;
                return (int)Math.Min(100L, (total - idleD) * 100L / total);
            }
            catch { return 0; }
        }

        // ---- RAM ----
        public int RamTotalMb
        {
            get
            {
                try
                {
                    // The API needs dwLength set to the structure size before the call.
                    var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                    // Integer division truncates to whole megabytes; 17179869184 bytes gives
                    // 16384. If the call fails the result is 0.
                    return GlobalMemoryStatusEx(ref ms) ? (int)(ms.ullTotalPhys / (1024 * 1024)) : 0;
                }
                catch { return 0; }
            }
        }

        public int RamFreeMb
        {
            get
            {
                try
                {
                    var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                    return GlobalMemoryStatusEx(ref ms) ? (int)(ms.ullAvailPhys / (1024 * 1024)) : 0;
                }
                catch { return 0; }
            }
        }

        // ---- Disk (drive C:) ----
        public int DiskTotalGb
        {
            get
            {
                try
                {
                    var d = new System.IO.DriveInfo("C:\\");
                    // Divides by 2^30 and truncates, so 255.9 GB reads as 255; a drive that is not
                    // ready gives 0.
                    return d.IsReady ? (int)(d.TotalSize / 1_073_741_824L) : 0;
                }
                catch { return 0; }
            }
        }
        public int DiskFreeGb
        {
            get
            {
                try
                {
                    var d = new System.IO.DriveInfo("C:\\");
                    return d.IsReady ? (int)(d.AvailableFreeSpace / 1_073_741_824L) : 0;
                }
                catch { return 0; }
            }
        }

        // ---- Uptime (minutes) ----
        public long UptimeMinutes
        {
            // Milliseconds since boot divided by 60000; 9,000,000 ms gives 150 minutes.
            get { return (long)(GetTickCount64() / 60_000UL); }
        }

        private static string GetWindowsVersion()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key != null)
                {
                    var product  = key.GetValue("ProductName")?.ToString() ?? "";
                    // DisplayVersion is used when present, ReleaseId otherwise; if both are
                    // missing the shorter format without a release label is chosen below.
                    var display  = key.GetValue("DisplayVersion")?.ToString()
                                ?? key.GetValue("ReleaseId")?.ToString() ?? "";
                    var build    = key.GetValue("CurrentBuild")?.ToString() ?? "";
                    return string.IsNullOrEmpty(display)
                        ? $"{product} (Build {build})"
                        : $"{product} ({display} - Build {build})";
                }
            }
            catch { }
            // Used when the key is missing or reading it throws.
            return $"Windows {Environment.OSVersion.Version}";
        }

        private static string GetCpuName()
        {
            try
            {
                // Only processor 0 is read, so the name shown is that of the first processor
                // entry.
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                string? name = key?.GetValue("ProcessorNameString")?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(name))
                    return name;
            }
            catch { }
            return "نامشخص";
        }

        /// <summary>
        /// Sequential layout keeps the fields in the native order and sizes that
        /// GlobalMemoryStatusEx writes into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint  dwLength;
            public uint  dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        private static string GetRamInfo()
        {
            try
            {
                var ms = new MEMORYSTATUSEX
                    { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                if (GlobalMemoryStatusEx(ref ms))
                {
                    // The 1024.0 literal forces floating-point division; F1 then shows one
                    // decimal, so 8589934592 bytes prints as 8.0.
                    double totalGb = ms.ullTotalPhys / (1024.0 * 1024 * 1024);
                    double freeGb  = ms.ullAvailPhys  / (1024.0 * 1024 * 1024);
                    return $"{totalGb:F1} GB ({freeGb:F1} GB آزاد)";
                }
            }
            catch { }
            return "نامشخص";
        }

        private static string GetDiskInfo()
        {
            try
            {
                var drive = new System.IO.DriveInfo("C:\\");
                if (drive.IsReady)
                {
                    double totalGb = drive.TotalSize     / (1024.0 * 1024 * 1024);
                    double freeGb  = drive.AvailableFreeSpace / (1024.0 * 1024 * 1024);
                    // Used share is the complement of the free share; 500 GB total with 125 GB
                    // free gives 75, truncated toward zero.
                    int    usedPct = (int)((1.0 - (double)drive.AvailableFreeSpace / drive.TotalSize) * 100);
                    return $"{totalGb:F0} GB ({freeGb:F0} GB آزاد — {usedPct}% پر)";
                }
            }
            catch { }
            return "نامشخص";
        }

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        private static string GetUptime()
        {
            try
            {
                // Over a day shows days and hours, one to 24 hours shows hours and minutes,
                // otherwise only minutes; 90,000,000 ms is 25 hours, so it shows 1 day and 1 hour.
                TimeSpan up = TimeSpan.FromMilliseconds(GetTickCount64());
                if (up.TotalDays >= 1)
                    return $"{(int)up.TotalDays} روز و {up.Hours} ساعت";
                if (up.TotalHours >= 1)
                    return $"{up.Hours} ساعت و {up.Minutes} دقیقه";
                return $"{up.Minutes} دقیقه";
            }
            catch { }
            return "نامشخص";
        }

        private static string GetScreenRes()
        {
            try
            {
                // PrimaryScreen can be null, for example when no display is attached; the nullable
                // Bounds covers that case.
                var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
                if (bounds != null)
                    return $"{bounds.Value.Width}×{bounds.Value.Height}";
            }
            catch { }
            return "نامشخص";
        }

        /// <summary>
        /// The environment variable GALTEZA_PROBE, when set, replaces each fixed outside address
        /// contacted here (the route probe, the reachability probes and the public-IP lookup).
        /// </summary>
        private static string? ProbeHost => Environment.GetEnvironmentVariable("GALTEZA_PROBE");

        private static string GetLocalIp()
        {
            try
            {
                // Connecting a UDP socket sends no packet; it only makes the OS choose a route,
                // and LocalEndPoint then holds the address of the outgoing interface.
                using var s = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Dgram,
                    System.Net.Sockets.ProtocolType.IP);
                s.Connect(ProbeHost ?? "8.8.8.8", 80);
                if (s.LocalEndPoint is System.Net.IPEndPoint ep)
                    return ep.Address.ToString();
            }
            catch { }
            // Empty when no route exists or the socket call throws.
            return "";
        }


        /// <summary>
        /// An instance method because the fallback reads the instance properties ComputerName and
        /// WindowsUser.
        /// </summary>
        private string BuildHardwareId()
        {
            string raw = "";
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography");
                raw = key?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch { }
            // With this fallback the ID changes whenever the computer name or the logged-on user
            // changes.
            if (string.IsNullOrEmpty(raw))
                raw = $"{ComputerName}|{WindowsUser}";

            using var sha = System.Security.Cryptography.SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            // BitConverter gives uppercase pairs joined by dashes; after removing dashes the first
            // 16 characters cover the first 8 bytes of the hash.
            return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
        }

        /// <summary>
        /// Everything InjectDiagData shows, with screen, identity, addresses and the NetDiag
        /// entries, as one JSON object for the page's get_diag.
        /// </summary>
        public string DiagJson()
        {
            var d = new Dictionary<string, object>
            {
                ["windows"] = WindowsVersion, ["cpu"] = CpuName, ["ram"] = RamInfo, ["disk"] = DiskInfo,
                ["uptime"] = Uptime, ["screen"] = ScreenRes, ["computer"] = ComputerName, ["user"] = WindowsUser,
                ["domain"] = AdDomain, ["local_ip"] = LocalIp, ["public_ip"] = PublicIp, ["net"] = NetDiag,
            };
            return System.Text.Json.JsonSerializer.Serialize(d);
        }

        public void FetchPublicIp()
        {
            try
            {
                // Result blocks the calling thread for up to the 4 second timeout; any failure is
                // swallowed and PublicIp keeps its old value.
                using var http = new System.Net.Http.HttpClient()
                { Timeout = TimeSpan.FromSeconds(4) };
                // With ProbeHost set, the trimmed body from plain HTTP at that host's root is
                // taken as the address.
                PublicIp = http.GetStringAsync(ProbeHost is { } p ? $"http://{p}/" : "https://api.ipify.org")
                               .Result.Trim();
            }
            catch { }
        }

        /// <summary>
        /// Fully blocking: each Ping tries up to three ports for 2 s each, so the three pings alone
        /// can take up to 18 seconds. Call it off the UI thread.
        /// </summary>
        public void CollectNetDiag()
        {
            var diag = new Dictionary<string, string>();

            // ---- 1. دامنه AD ----
            try
            {
                string domain = Environment.UserDomainName;
                string comp   = Environment.MachineName;
                string ls     = Environment.GetEnvironmentVariable("LOGONSERVER") ?? "";
                // A domain name equal to the machine name means the session logged on with a local
                // account.
                if (string.IsNullOrEmpty(domain) || domain == comp)
                    diag["domain"] = "بدون دامنه";
                else if (!string.IsNullOrEmpty(ls) && ls != "\\\\" + comp)
                    diag["domain"] = $"جوین ✔ ({domain})";
                else
                    diag["domain"] = $"جوین با مشکل ⚠ ({domain})";
            }
            catch { diag["domain"] = "نامشخص"; }

            // ---- 2. NIC ----
            try
            {
                var up = new List<string>();
                var dn = new List<string>();
                foreach (var nic in System.Net.NetworkInformation
                    .NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only loopback is skipped, so virtual and tunnel adapters are counted too.
                    if (nic.NetworkInterfaceType ==
                        System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        continue;
                    if (nic.OperationalStatus ==
                        System.Net.NetworkInformation.OperationalStatus.Up)
                        up.Add(nic.Name);
                    else
                        dn.Add(nic.Name);
                }
                // Each list shows at most its first two names, so three connected adapters show
                // only the first two.
                diag["nic"] = up.Count > 0
                    ? $"متصل ✔ ({string.Join(", ", up.GetRange(0, Math.Min(2, up.Count)))})"
                    : "قطع ✖";
                if (dn.Count > 0)
                    diag["nic"] += $" | قطع: {string.Join(", ", dn.GetRange(0, Math.Min(2, dn.Count)))}";
            }
            catch { diag["nic"] = "نامشخص"; }

            // ---- 3. پینگ ----
            string gw = GetGateway();
            // The raw gateway is stored as well and is empty when none was found.
            diag["gw"] = gw;
            diag["ping_gw"]  = !string.IsNullOrEmpty(gw)
                ? (Ping(gw) ? $"موفق ✔ ({gw})" : $"ناموفق ✖ ({gw})")
                : "گیتوی پیدا نشد";
            // When ProbeHost is set, both checks target that one host and so report the same
            // result.
            diag["ping_net"] = Ping(ProbeHost ?? "4.2.2.4")          ? "دارد ✔" : "ندارد ✖";
            diag["ping_ir"]  = Ping(ProbeHost ?? "217.218.127.127")  ? "دارد ✔" : "ندارد ✖";

            // ---- 4. پروکسی ----
            try
            {
                // Per-user WinINet proxy settings live under the current user's hive.
                using var ir = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                object? pe = ir?.GetValue("ProxyEnable");
                // ProxyEnable is read as an int; a missing value, another type or any value other
                // than 1 counts as disabled.
                if (pe is int pInt && pInt == 1)
                {
                    string ps = ir?.GetValue("ProxyServer")?.ToString() ?? "";
                    diag["proxy"] = $"فعال ⚠ ({ps})";
                }
                else
                    diag["proxy"] = "فعال نیست ✔";
            }
            catch { diag["proxy"] = "نامشخص"; }

            // Assigned only after every section is done, then the event fires, so handlers never
            // see a partial result.
            NetDiag = diag;
            NetDiagReady?.Invoke();   // بعد از همه دیتا
        }

        /// <summary>
        /// Uses TCP connects on ports 80, 443 and 53 in that order instead of ICMP, returning true
        /// on the first port that connects within 2 seconds.
        /// </summary>
        private static bool Ping(string host)
        {
            foreach (int port in new[] { 80, 443, 53 })
            {
                try
                {
                    using var s = new System.Net.Sockets.Socket(
                        System.Net.Sockets.AddressFamily.InterNetwork,
                        System.Net.Sockets.SocketType.Stream,
                        System.Net.Sockets.ProtocolType.Tcp);
                    var r = s.BeginConnect(host, port, null, null);
                    // The wait also ends when the connect fails quickly, so Connected must be
                    // checked as well. On timeout, disposing the socket abandons the pending
                    // connect.
                    if (r.AsyncWaitHandle.WaitOne(2000) && s.Connected)
                    { s.EndConnect(r); return true; }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-empty IPv4 gateway on the first up, non-loopback adapter, in
        /// enumeration order; empty if none is found.
        /// </summary>
        private static string GetGateway()
        {
            try
            {
                foreach (var nic in System.Net.NetworkInformation
                    .NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus !=
                        System.Net.NetworkInformation.OperationalStatus.Up)
                        continue;
                    if (nic.NetworkInterfaceType ==
                        System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                        continue;
                    foreach (var gw in nic.GetIPProperties().GatewayAddresses)
                    {
                        // Ping connects over IPv4 only, so an IPv6 gateway is passed over.
                        if (gw.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;
                        string addr = gw.Address.ToString();
                        // An all-zero address means no real gateway, so the search goes on.
                        if (!string.IsNullOrEmpty(addr) && addr != "0.0.0.0")
                            return addr;
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
