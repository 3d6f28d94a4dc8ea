using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RemoteLibrary
{
    /// <summary>
    /// Runtime configuration for the relay servers. Values are read from an
    /// <c>appsettings.json</c> file placed next to the executable (or the current
    /// working directory). Every value can also be overridden with an environment
    /// variable so nothing server-specific has to be committed to source control:
    ///
    ///   RV_SVI_&lt;Key&gt;   -> ServerInfo section (UserID, Password, IntroducerIP, Key)
    ///   RV_APP_&lt;Key&gt;   -> AppSettings section
    ///   RV_SET_&lt;Key&gt;   -> Settings section
    ///
    /// Secrets may be stored either in plain text or with an <c>enc:</c> prefix
    /// (value XOR-ed with the legacy key, then Base64) - use <see cref="EncodeSecret"/>
    /// to produce one.
    /// </summary>
    public static class ServerConfig
    {
        /// <summary>
        /// Double-checked lock: the first _loaded test skips locking after load, and the second
        /// stops two racing threads from both calling Load.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _loaded;

        private static readonly Dictionary<string, string> _serverInfo =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _appSettings =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> _settings =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ports by matching-server index. They are replaced only by a non-empty ServerInfo.Ports
        /// array.
        /// </summary>
        private static string[] _ports = { "1620", "1629", "1600" };

        /// <summary>Whether the server main loop actually runs (<c>Server.StandaloneMain</c>). Default true.</summary>
        public static bool StandaloneMain { get; private set; } = true;

        /// <summary>Whether FTP-based introducer/peer discovery is enabled at all.
        /// False by default. Config: <c>Ftp.Enabled</c>.</summary>
        public static bool FtpEnabled { get; private set; }

        private const int SecretKey = 2567; // legacy obfuscation key (== ServerInfo Key default)

        // ------------------------------------------------------------------
        // Loading
        // ------------------------------------------------------------------

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            lock (_lock)
            {
                if (_loaded) return;
                // Load never throws; parse errors fall back to SeedDefaults. So _loaded is always
                // set and loading is attempted only once.
                Load();
                _loaded = true;
            }
        }

        private static void Load()
        {
            var path = Find("appsettings.json");
            if (path == null)
            {
                System.Console.WriteLine("[ServerConfig] appsettings.json not found; using built-in defaults.");
                SeedDefaults();
                return;
            }

            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;

                if (root.TryGetProperty("Ftp", out var ftp) && ftp.TryGetProperty("Enabled", out var fe))
                    FtpEnabled = fe.ValueKind == JsonValueKind.True;

                if (root.TryGetProperty("Server", out var srv))
                {
                    if (srv.TryGetProperty("StandaloneMain", out var sm))
                        StandaloneMain = sm.ValueKind != JsonValueKind.False;
                    if (srv.TryGetProperty("PublicIp", out var pi))
                        PublicIp = pi.GetString() ?? "";
                }

                if (root.TryGetProperty("ServerInfo", out var si))
                {
                    foreach (var prop in si.EnumerateObject())
                    {
                        // A non-array Ports falls through and is stored only if it is a string.
                        if (prop.NameEquals("Ports"))
                        {
                            if (prop.Value.ValueKind == JsonValueKind.Array)
                            {
                                var ports = new List<string>();
                                foreach (var item in prop.Value.EnumerateArray())
                                    ports.Add(item.GetString() ?? "");
                                if (ports.Count > 0) _ports = ports.ToArray();
                                continue;
                            }
                        }

                        // Non-string ServerInfo values such as numbers are skipped, so "Key": 2567
                        // must be written as a string.
                        if (prop.Value.ValueKind == JsonValueKind.String)
                            _serverInfo[prop.Name] = prop.Value.GetString();
                    }
                }

                CopyStringMap(root, "AppSettings", _appSettings);
                CopyStringMap(root, "Settings", _settings);
                System.Console.WriteLine("[ServerConfig] Loaded " + path);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("[ServerConfig] Failed to parse appsettings.json: " + ex.Message);
                // Values read before the failure stay in place; the seeded ServerInfo entries
                // overwrite any same-named ones.
                SeedDefaults();
            }
        }

        private static void CopyStringMap(JsonElement root, string section, Dictionary<string, string> into)
        {
            if (!root.TryGetProperty(section, out var obj) || obj.ValueKind != JsonValueKind.Object) return;
            foreach (var prop in obj.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.String) into[prop.Name] = prop.Value.GetString();
                else if (prop.Value.ValueKind == JsonValueKind.True) into[prop.Name] = "true";
                else if (prop.Value.ValueKind == JsonValueKind.False) into[prop.Name] = "false";
                else if (prop.Value.ValueKind == JsonValueKind.Number) into[prop.Name] = prop.Value.GetRawText();
            }
        }

        private static void SeedDefaults()
        {
            _serverInfo["UserID"] = "ftpuser";
            _serverInfo["Password"] = "PASSWORD_PLACEHOLDER";
            _serverInfo["IntroducerIP"] = "203.0.113.10";
            _serverInfo["Key"] = "2567";
        }

        /// <summary>Looks for the file next to the executable, then in the working directory.</summary>
        private static string Find(string fileName)
        {
            var beside = Path.Combine(System.AppContext.BaseDirectory, fileName);
            if (File.Exists(beside)) return beside;

            var cwd = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            if (File.Exists(cwd)) return cwd;

            return null;
        }

        // ------------------------------------------------------------------
        // Secrets
        // ------------------------------------------------------------------

        /// <summary>Returns the plain value, decoding an <c>enc:</c> prefixed Base64 XOR secret if present.</summary>
        public static string DecodeSecret(string v)
        {
            // Values without the exact lowercase "enc:" prefix, and null or empty ones, are
            // returned unchanged.
            if (string.IsNullOrEmpty(v) || !v.StartsWith("enc:", System.StringComparison.Ordinal))
                return v;
            try
            {
                var raw = System.Convert.FromBase64String(v.Substring(4));
                var chars = new System.Text.StringBuilder(raw.Length);
                // The key 2567 is above 255, so each XOR-ed char is multi-byte in UTF-8, and
                // decoding goes through UTF-8 text before undoing the XOR.
                foreach (var ch in System.Text.Encoding.UTF8.GetString(raw))
                    chars.Append((char)(ch ^ SecretKey));
                return chars.ToString();
            }
            catch
            {
                // Bad Base64 returns the original "enc:..." string rather than throwing.
                return v;
            }
        }

        /// <summary>Produces the <c>enc:</c> obfuscated form of a plain secret using the legacy key.</summary>
        public static string EncodeSecret(string plain)
        {
            var chars = new System.Text.StringBuilder(plain.Length);
            foreach (var c in plain)
                chars.Append((char)(c ^ SecretKey));
            return "enc:" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(chars.ToString()));
        }

        /// <summary>
        /// Precedence: a non-empty environment variable, then the config value (decoded if "enc:"),
        /// then the fallback. An empty env var counts as unset.
        /// </summary>
        private static string EnvOr(string prefix, string key, string configValue, string fallback)
        {
            var env = System.Environment.GetEnvironmentVariable(prefix + key);
            if (!string.IsNullOrEmpty(env)) return env;
            if (configValue == null) return fallback;
            return DecodeSecret(configValue);
        }

        // ------------------------------------------------------------------
        // Typed accessors
        // ------------------------------------------------------------------

        public static string ServerInfoValue(string key, string fallback = "")
        {
            var cfg = _serverInfo.TryGetValue(key, out var v) ? v : null;
            return EnvOr("RV_SVI_", key, cfg, fallback);
        }

        public static string Port(int matchingServer)
        {
            // An out-of-range index returns the first port instead of throwing.
            if (matchingServer < 0 || matchingServer >= _ports.Length) return _ports[0];
            return _ports[matchingServer];
        }

        public static string AppSetting(string key)
        {
            var v = _appSettings.TryGetValue(key, out var a) ? a : null;
            // Returns null when the key is absent from both the environment and config.
            return EnvOr("RV_APP_", key, v, null);
        }

        /// <summary>Programmatic override of an AppSettings value.</summary>
        public static void SetAppSetting(string key, string value)
        {
            // The RV_APP_ environment variable still wins over a value set here.
            _appSettings[key] = value;
        }

        public static void RemoveAppSetting(string key)
        {
            _appSettings.Remove(key);
        }

        /// <summary>Typed access to the named map in appsettings.json ("Settings": { X }). Env RV_SET_&lt;Key&gt; overrides.</summary>
        public static string Setting(string key, string fallback = "")
        {
            var v = _settings.TryGetValue(key, out var a) ? a : null;
            return EnvOr("RV_SET_", key, v, fallback);
        }

        /// <summary>The owner/relay's public IP, read from <c>Server.PublicIp</c> in appsettings.json.</summary>
        public static string PublicIp { get; private set; } = "";
    }

    /// <summary>Indexed access to the server information values.</summary>
    public class ServerInfo
    {
        public static string GetProperties(int nItem, int nMatchingServer = 0)
        {
            ServerConfig.EnsureLoaded();
            switch (nItem)
            {
                case 0: return ServerConfig.ServerInfoValue("UserID");
                case 1: return ServerConfig.ServerInfoValue("Password");
                case 2: return ServerConfig.ServerInfoValue("IntroducerIP");
                case 3: return ServerConfig.Port(nMatchingServer);
                // The default key 2567 matches SecretKey, so connection files and enc: secrets
                // share a key unless RV_SVI_Key overrides it.
                case 4: return ServerConfig.ServerInfoValue("Key", "2567");
                default: return string.Empty;
            }
        }
    }

    /// <summary>Legacy-style accessor for the server information and its XOR "cipher".
    ///
    /// The XOR is deliberately kept reversible for compatibility with existing
    /// connection files. A deployment can override the key with env RV_SVI_Key=&lt;decimal&gt;.</summary>
    public static class REGISTRY
    {
        public static string GetProperties(int nItem, int nMatchingServer = 0)
        {
            return ServerInfo.GetProperties(nItem, nMatchingServer);
        }

        /// <summary>XOR each char with the configured key (compatibility cipher, intentionally reversible).</summary>
        public static string EncryptDecrypt(string szPlainText)
        {
            // Null becomes an empty string, and an empty string is returned as is.
            if (string.IsNullOrEmpty(szPlainText)) return szPlainText ?? string.Empty;

            // Throws FormatException if the configured Key is not a decimal integer.
            var key = System.Convert.ToInt32(ServerInfo.GetProperties(4));
            var sb = new System.Text.StringBuilder(szPlainText.Length);
            foreach (var ch in szPlainText)
                sb.Append((char)(ch ^ key));
            return sb.ToString();
        }
    }

    /// <summary>Get/set/add/remove helpers over the AppSettings section.</summary>
    public static class AppConfiguration
    {
        public static string GetAppConfig(string key)
        {
            ServerConfig.EnsureLoaded();
            return ServerConfig.AppSetting(key);
        }

        public static void SetAppConfig(string key, string value)
        {
            // Set and Add behave the same: both insert or overwrite.
            ServerConfig.SetAppSetting(key, value);
        }

        public static void AddAppConfig(string key, string value)
        {
            ServerConfig.SetAppSetting(key, value);
        }

        public static void RemoveAppConfig(string key)
        {
            ServerConfig.RemoveAppSetting(key);
        }
    }
}
