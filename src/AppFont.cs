/*
 * Loads the embedded display font once into a private font collection and hands out Font objects
 * from it, and holds the client's saved settings in Config. AppFont's static constructor reads the
 * embedded resource, copies it into unmanaged memory for the collection, and keeps the first
 * family; Get falls back to a system font when that failed. Config.Load reads the JSON settings
 * file, tries a snake_case migration when setup is not marked done, and otherwise falls back to
 * defaults. Save and SaveAtomic write the file through a temporary file under one lock.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace GalteZa
{
    /// <summary>
    /// وزیرمتن را از RESOURCES می‌خواند و Font واقعی برمی‌گرداند.
    /// </summary>
    internal static class AppFont
    {
        /// <summary>
        /// Static, so the collection, and any family taken from it, lives for the whole process.
        /// </summary>
        private static readonly PrivateFontCollection _pfc = new();
        /// <summary>
        /// Null when the resource was missing or loading failed; Get checks for that.
        /// </summary>
        private static readonly FontFamily           _family;

        /// <summary>
        /// Runs once, before the first use of Get. Every failure is swallowed, so the class always
        /// initialises and falls back instead of throwing.
        /// </summary>
        static AppFont()
        {
            try
            {
                var asm  = Assembly.GetExecutingAssembly();
                var name = "GalteZa.Vazirmatn-Regular.ttf";
                // The manifest name must match the embedded resource's name exactly, or the stream
                // is null and the fallback font is used.
                using var stream = asm.GetManifestResourceStream(name);
                if (stream != null)
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // AddMemoryFont takes a pointer to unmanaged memory, so the managed bytes are
                    // copied into a block allocated here. GDI+ reads that block whenever the font
                    // is drawn, so it is freed only when adding the font fails.
                    IntPtr ptr  = Marshal.AllocCoTaskMem(data.Length);
                    try
                    {
                        Marshal.Copy(data, 0, ptr, data.Length);
                        _pfc.AddMemoryFont(ptr, data.Length);
                    }
                    catch { Marshal.FreeCoTaskMem(ptr); throw; }
                }
            }
            catch { }

            // The first family in the collection is the one used.
            _family = _pfc.Families.Length > 0
                ? _pfc.Families[0]
                : null;
        }

        /// <summary>فونت وزیرمتن با fallback به Tahoma</summary>
        public static Font Get(float size, FontStyle style = FontStyle.Regular)
        {
            // Each call returns a new Font that the caller owns and must dispose.
            if (_family == null)
                return new Font("Tahoma", size, style);
            return new Font(_family, size, style);
        }
    }

    /// <summary>
    /// Serialized by System.Text.Json with its property names as written, so the file keys are
    /// PascalCase.
    /// </summary>
    public class Config
    {
        public string FullName       { get; set; } = "";
        public string EmergencyPhone { get; set; } = "";
        public int    CompanyId      { get; set; }
        public string CompanyName    { get; set; } = "";
        public string ApiToken       { get; set; } = "";
        public string MatchMethod    { get; set; } = "";
        public bool   SetupDone      { get; set; }

        // Remembered main-window position/size (screen coords).
        public int  WindowX    { get; set; } = -1;
        /// <summary>
        /// -1 in WindowX and WindowY marks a position that was never saved.
        /// </summary>
        public int  WindowY    { get; set; } = -1;
        public int  WindowW    { get; set; } = 0;   // 0 = designer defaults
        public int  WindowH    { get; set; } = 0;
        /// <summary>
        /// Defaults to a normal, non-maximised window.
        /// </summary>
        public bool WindowMax  { get; set; } = false;

        // v2 device credential.
        public string DeviceKeyEnc { get; set; } = "";
        public string SosSecretEnc { get; set; } = "";
        /// <summary>
        /// 0 until a device ID has been stored.
        /// </summary>
        public int    DeviceId     { get; set; }
        public string EnrollNonce  { get; set; } = "";

        /// <summary>
        /// Under the user's roaming application-data folder; SaveAtomic creates it on demand.
        /// </summary>
        public static readonly string AppDataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalteZa");
        /// <summary>
        /// Dev mode and normal mode keep separate files, so switching modes never mixes their
        /// settings.
        /// </summary>
        public static string ConfigFile   => Path.Combine(AppDataDir, ApiClient.IsDevMode ? "config.dev.json" : "config.json");

        /// <summary>
        /// Never throws. A missing file gives defaults, and unreadable or corrupt JSON is caught
        /// and also gives defaults.
        /// </summary>
        public static Config Load()
        {
            try
            {
                if (File.Exists(ConfigFile))
                {
                    string json = File.ReadAllText(ConfigFile);
                    var cfg = JsonSerializer.Deserialize<Config>(json) ?? new Config();
                    // A config written by the earlier Python client uses snake_case
                    // keys; if reading it that way yields a finished setup, keep it
                    // and re-save it in the current shape instead of forcing setup again.
                    if (!cfg.SetupDone)
                    {
                        // Migration is tried only when the normal read shows setup as not done; an
                        // old snake_case file reads that way because none of its keys match.
                        var legacy = TryMigratePythonConfig(json);
                        if (legacy != null && legacy.SetupDone)
                        {
                            legacy.Save();   // writes %APPDATA%\GalteZa\config.json now
                            return legacy;
                        }
                    }
                    return cfg;
                }
            }
            catch { }
            // Reached when the file is missing or reading it threw.
            return new Config();
        }

        /// <summary>
        /// Parse the Python QUALEFEN Client's original config JSON shape (snake_case keys).
        /// Returns null on any shape mismatch rather than half-populating.
        /// </summary>
        private static Config? TryMigratePythonConfig(string json)
        {
            // The helpers throw on wrong types; for example, a numeric full_name makes GetString
            // throw. The catch then returns null, so the result is either complete or absent.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                static string S(JsonElement r, string k) =>
                    r.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
                static int I(JsonElement r, string k) =>
                    r.TryGetProperty(k, out var v) && v.TryGetInt32(out var n) ? n : 0;
                static bool B(JsonElement r, string k) =>
                    r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
                // Only identity fields are carried over; window and device-credential fields keep
                // their defaults.
                return new Config
                {
                    FullName       = S(root, "full_name"),
                    EmergencyPhone = S(root, "emergency_phone"),
                    CompanyName    = S(root, "company_name"),
                    ApiToken       = S(root, "api_token"),
                    MatchMethod    = S(root, "match_method"),
                    CompanyId      = I(root, "company_id"),
                    SetupDone      = B(root, "setup_done"),
                };
            }
            catch { return null; }
        }

        // Single lock-guarded atomic writer: write-then-replace via a temp file
        // prevents a concurrent reader (or a crash mid-write) from ever observing
        // a half-written config.json. Never throws - a transient write failure
        // is a no-op.
        public void Save() => SaveAtomic();

        // Bool-returning variant for callers that need to know whether the
        // write succeeded.
        public bool SaveAtomic()
        {
            // The lock only orders writers inside this process; it does nothing across processes.
            lock (SaveLock)
            {
                try
                {
                    Directory.CreateDirectory(AppDataDir);
                    var opts = new JsonSerializerOptions { WriteIndented = true };
                    // The temp file sits beside the target, so both are on the same volume for the
                    // replace or move.
                    string tmp = ConfigFile + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(this, opts));
                    // File.Replace needs an existing destination, so the first save uses File.Move
                    // instead.
                    if (File.Exists(ConfigFile))
                        File.Replace(tmp, ConfigFile, null);
                    else
                        File.Move(tmp, ConfigFile);
                    return true;
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// Static, so every Config instance shares this one lock.
        /// </summary>
        private static readonly object SaveLock = new();
    }
}
