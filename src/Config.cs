/*
 * Holds the application's identity and its persisted settings. AppInfo keeps a server base URL
 * that starts from a constant and can be replaced at runtime, and it reports the assembly version
 * cut to three parts. AppSettings round-trips through JSON in settings.json under DataDirectory
 * via Load and Save. Secrets are written only as Base64 strings protected with Windows DPAPI, and
 * they are reached through JsonIgnore properties that protect on set and unprotect on get. BaseUrl
 * and IsConfigured derive the endpoint and readiness from Mode.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TorraLia.HuginS1
{
    public static class AppInfo
    {
        // Sunucu adresi kod sabiti ile sınırlı değil — SetServerBaseUrl ile değiştirilebilir.
        public const string DefaultServerBaseUrl = "https://partner.vendor.example/hugin/";

        public static string ServerBaseUrl { get; private set; } = DefaultServerBaseUrl;

        public static void SetServerBaseUrl(string url)
        {
            // Null or blank input keeps the current value. Otherwise the input is trimmed and
            // given exactly one trailing slash check, so " abc " becomes "abc/", while "abc/" is
            // kept as is.
            if (string.IsNullOrWhiteSpace(url)) return;
            url = url.Trim();
            ServerBaseUrl = url.EndsWith("/") ? url : url + "/";
        }

        // Görüntülenen ve gönderilen sürüm yalnızca Major.Minor.Build parçasıdır (örn. "1.0.5").
        public static Version Version
        {
            get
            {
                var asm = Assembly.GetExecutingAssembly().GetName().Version;
                // Build is -1 when the assembly version has only two parts. Clamping it to 0 keeps
                // the Version constructor from throwing, so 1.0 shows as "1.0.0".
                return new Version(asm.Major, asm.Minor, Math.Max(0, asm.Build));
            }
        }

        /// <summary>
        /// ToString(3) is valid because the Version getter always builds three components.
        /// </summary>
        public static string VersionText => Version.ToString(3);
    }

    public class DepartmentInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int VatRate { get; set; }   // KDV oranı yüzde olarak: 20 (= %20). 0/yok = bilinmiyor
    }

    public class AppSettings
    {
        public const string DefaultGatewayUrl = "https://pclink-gw.hugin.co";
        public const int DefaultPort = 4443;
        public const string DefaultRelayServerUrl = "https://partner.vendor.example/hugin/cloudlink";

        public string SoftwareId { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public string SerialNo { get; set; } = "";

        public ConnectionMode Mode { get; set; }

        public string DeviceIp { get; set; } = "";
        public int DevicePort { get; set; } = DefaultPort;

        public string GatewayUrl { get; set; } = DefaultGatewayUrl;
        public string TsmTokenProtected { get; set; } = "";
        public int PaymentTimeoutSeconds { get; set; } = 180;
        public int RequestTimeoutSeconds { get; set; } = 30;
        public bool StartWithWindows { get; set; } = true;
        public bool StartMinimized { get; set; }
        public DateTime? LastPairedAt { get; set; }
        public string MerchantName { get; set; } = "";
        public List<DepartmentInfo> Departments { get; set; } = new List<DepartmentInfo>();

        /// <summary>
        /// A null value is left out of the written JSON entirely instead of being stored as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ServerBaseUrl { get; set; }

        public string RelayServerUrl { get; set; } = DefaultRelayServerUrl;
        /// <summary>
        /// Each read decrypts and each write encrypts, and only RelayKeyProtected reaches the JSON
        /// file.
        /// </summary>
        [JsonIgnore] public string RelayKey { get => Unprotect(RelayKeyProtected); set => RelayKeyProtected = Protect(value); }
        public string RelayKeyProtected { get; set; } = "";

        [JsonIgnore] public string TsmToken { get => Unprotect(TsmTokenProtected); set => TsmTokenProtected = Protect(value); }

        [JsonIgnore]
        public string BaseUrl
        {
            get
            {
                if (Mode == ConnectionMode.Cloud)
                {
                    // Cloud mode falls back to the default gateway when the value is blank.
                    // Trailing slashes are removed, so "x/" becomes "x".
                    return string.IsNullOrWhiteSpace(GatewayUrl) ? DefaultGatewayUrl : GatewayUrl.Trim().TrimEnd('/');
                }

                // Any other mode builds an HTTPS URL from the trimmed DeviceIp. A zero or negative
                // DevicePort becomes 4443, and a null DeviceIp leaves the host empty.
                return $"https://{DeviceIp?.Trim()}:{(DevicePort > 0 ? DevicePort : DefaultPort)}";
            }
        }

        [JsonIgnore]
        public bool IsConfigured
        {
            get
            {
                if (string.IsNullOrWhiteSpace(SoftwareId)) return false;
                if (string.IsNullOrWhiteSpace(HardwareId)) return false;
                if (string.IsNullOrWhiteSpace(SerialNo)) return false;
                // This checks only that a protected token string is present, not that it still
                // decrypts for this user.
                if (Mode == ConnectionMode.Cloud) return !string.IsNullOrWhiteSpace(TsmTokenProtected);
                return !string.IsNullOrWhiteSpace(DeviceIp);
            }
        }

        /// <summary>
        /// Like IsConfigured, this tests the stored protected key, not whether Unprotect can
        /// recover it.
        /// </summary>
        [JsonIgnore] public bool IsRelayConfigured => !string.IsNullOrWhiteSpace(RelayServerUrl) && !string.IsNullOrWhiteSpace(RelayKeyProtected);

        /// <summary>
        /// SettingsFile and Exists read this on every access, so changing it redirects later Load
        /// and Save calls.
        /// </summary>
        public static string DataDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorraLia Hugin S1");
        private static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
        public static bool Exists => File.Exists(SettingsFile);

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    string json = File.ReadAllText(SettingsFile, System.Text.Encoding.UTF8);
                    // A missing file, JSON that deserializes to null, or any read or parse error
                    // all end in a default instance. Errors are also logged.
                    return JsonConvert.DeserializeObject<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch (Exception ex) { Logger.Error("Ayar dosyası okunamadı: " + ex.Message); }
            return new AppSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(DataDirectory);
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            string tempFile = SettingsFile + ".tmp";
            // Writing to a .tmp file first means a failure during the write leaves the existing
            // settings file untouched. The old file is deleted before File.Move because the move
            // fails when the target already exists.
            File.WriteAllText(tempFile, json, System.Text.Encoding.UTF8);
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
            File.Move(tempFile, SettingsFile);
        }

        /// <summary>
        /// A JSON round trip gives a deep copy. The JsonIgnore secret properties come across
        /// through their protected backing strings.
        /// </summary>
        public AppSettings Clone() => JsonConvert.DeserializeObject<AppSettings>(JsonConvert.SerializeObject(this));

        private static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            // CurrentUser scope without extra entropy means only the same Windows user profile can
            // decrypt the value.
            byte[] data = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(plain), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string Unprotect(string protectedValue)
        {
            if (string.IsNullOrEmpty(protectedValue)) return "";
            // Invalid Base64, or data protected for another user, yields "" instead of an
            // exception, so the secret simply reads as unset.
            try
            {
                byte[] data = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(data);
            }
            catch { return ""; }
        }
    }
}
