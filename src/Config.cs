using System;
using System.IO;
using System.Text.Json;

namespace GalteZa
{
    /// <summary>
    /// Config stored at %APPDATA%\GalteZa\config.json
    /// Auto-migrates old Python config on first run.
    /// </summary>
    public class Config
    {
        public static readonly string AppDataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalteZa");

        public static readonly string ConfigFile = Path.Combine(AppDataDir, "config.json");

        // ── fields ─────────────────────────────────────────────────────────────
        public string FullName       { get; set; } = "";
        public string EmergencyPhone { get; set; } = "";
        public string CompanyName    { get; set; } = "";
        public string ApiToken       { get; set; } = "";
        public int    CompanyId      { get; set; } = 0;
        public string MatchMethod    { get; set; } = "";
        public bool   SetupDone      { get; set; } = false;
        public int    WindowX        { get; set; } = -1;
        public int    WindowY        { get; set; } = -1;

        // ── load / save ────────────────────────────────────────────────────────
        public static Config Load()
        {
            try
            {
                if (File.Exists(ConfigFile))
                {
                    var json = File.ReadAllText(ConfigFile);
                    var cfg  = JsonSerializer.Deserialize<Config>(json) ?? new Config();
                    // A file that deserialises with SetupDone false may be in the older snake_case
                    // format, where none of the property names match.
                    if (!cfg.SetupDone)
                    {
                        // Migrate from Python config format
                        var migrated = TryMigratePythonConfig(json);
                        if (migrated != null && migrated.SetupDone)
                        {
                            // The migrated result is saved straight away in the current format, so
                            // migration runs only once.
                            migrated.Save();
                            return migrated;
                        }
                    }
                    return cfg;
                }
            }
            catch { }
            return new Config();
        }

        private static Config? TryMigratePythonConfig(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string Str(string k) => root.TryGetProperty(k, out var v) ? (v.GetString() ?? "") : "";
                int    Int(string k) => root.TryGetProperty(k, out var v) && v.TryGetInt32(out var n) ? n : 0;
                // Only a JSON literal true counts; "true" as a string or 1 is read as false.
                bool   Bool(string k)=> root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
                return new Config
                {
                    FullName       = Str("full_name"),
                    EmergencyPhone = Str("emergency_phone"),
                    CompanyName    = Str("company_name"),
                    ApiToken       = Str("api_token"),
                    MatchMethod    = Str("match_method"),
                    CompanyId      = Int("company_id"),
                    SetupDone      = Bool("setup_done"),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Failures are ignored, so settings changes and window positions can be lost without any
        /// sign.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppDataDir);
                var opt  = new JsonSerializerOptions { WriteIndented = true };
                // The API token is written to the file as plain JSON.
                File.WriteAllText(ConfigFile, JsonSerializer.Serialize(this, opt));
            }
            catch { }
        }
    }
}
