/*
 * Tests AppSettings persistence and the properties derived from its fields, with
 * AppSettings.DataDirectory pointed at a temporary folder. Save writes settings.json without the
 * TSM token or relay key in plain text, and Load restores both. A corrupt file loads as defaults
 * and writes a log entry. BaseUrl, IsConfigured and IsRelayConfigured depend on the mode and on
 * trimmed, non-blank fields. AppInfo.SetServerBaseUrl sets static state, so its test puts the
 * default back afterwards.
 */
using System.IO;
using Xunit;

namespace TorraLia.HuginS1.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SaveThenLoad_KeepsFieldsAndProtectedSecrets()
        {
            using (var data = new TempDataDirectory())
            {
                // Departments is filled with a collection initializer, which adds to the existing
                // list, so a new AppSettings must already have a non-null Departments.
                new AppSettings
                {
                    SoftwareId = "SW1", HardwareId = "HW1", SerialNo = "SN1", Mode = ConnectionMode.Cloud, GatewayUrl = "http://127.0.0.1:1",
                    TsmToken = "tsm-secret", RelayKey = "relay-secret", Departments = { new DepartmentInfo { Id = 3, Name = "TATLI", VatRate = 10 } }
                }.Save();

                // The secrets are checked on the raw file text to show they are not stored in
                // readable form.
                string json = File.ReadAllText(Path.Combine(data.Path, "settings.json"));
                Assert.DoesNotContain("tsm-secret", json);
                Assert.DoesNotContain("relay-secret", json);

                var loaded = AppSettings.Load();
                Assert.Equal("SN1", loaded.SerialNo);
                Assert.Equal(ConnectionMode.Cloud, loaded.Mode);
                Assert.Equal("TATLI", loaded.Departments[0].Name);
                // Getting the original values back after Load shows the stored form can be turned
                // back into the secret.
                Assert.Equal("tsm-secret", loaded.TsmToken);
                Assert.Equal("relay-secret", loaded.RelayKey);
            }
        }

        [Fact]
        public void Load_CorruptFile_GivesDefaults()
        {
            using (var data = new TempDataDirectory())
            {
                // The file holds invalid JSON, so Load must fall back to defaults instead of
                // throwing.
                File.WriteAllText(Path.Combine(data.Path, "settings.json"), "{ bozuk");
                var loaded = AppSettings.Load();
                Assert.Equal(ConnectionMode.Local, loaded.Mode);
                Assert.Equal(AppSettings.DefaultPort, loaded.DevicePort);
                Assert.Contains("Ayar dosyası okunamadı", File.ReadAllText(Logger.LogFile));
            }
        }

        [Fact]
        public void BaseUrlAndConfigured_DependOnMode()
        {
            // Surrounding spaces in the IP are trimmed, and port 0 ends up as 4443 in the https
            // BaseUrl.
            var local = new AppSettings { SoftwareId = "SW", HardwareId = "HW", SerialNo = "SN", DeviceIp = " 127.0.0.1 ", DevicePort = 0 };
            Assert.Equal("https://127.0.0.1:4443", local.BaseUrl);
            Assert.True(local.IsConfigured);
            local.DeviceIp = "";
            Assert.False(local.IsConfigured);

            // In cloud mode BaseUrl comes from GatewayUrl, with spaces and the trailing slash
            // removed.
            var cloud = new AppSettings { SoftwareId = "SW", HardwareId = "HW", SerialNo = "SN", Mode = ConnectionMode.Cloud, GatewayUrl = " http://127.0.0.1:5080/ " };
            Assert.Equal("http://127.0.0.1:5080", cloud.BaseUrl);
            // Cloud mode also needs a TSM token, and any non-empty protected value is enough.
            Assert.False(cloud.IsConfigured);
            cloud.TsmTokenProtected = "x";
            Assert.True(cloud.IsConfigured);
            cloud.SerialNo = " ";
            Assert.False(cloud.IsConfigured);
            // An empty GatewayUrl falls back to DefaultGatewayUrl.
            cloud.GatewayUrl = "";
            Assert.Equal(AppSettings.DefaultGatewayUrl, cloud.BaseUrl);

            // A new AppSettings becomes relay-configured from a key alone, which shows
            // RelayServerUrl has a non-empty default. Clearing the URL turns it off again.
            var relay = new AppSettings();
            Assert.False(relay.IsRelayConfigured);
            relay.RelayKeyProtected = "x";
            Assert.True(relay.IsRelayConfigured);
            relay.RelayServerUrl = "";
            Assert.False(relay.IsRelayConfigured);
        }

        [Fact]
        public void SetServerBaseUrl_IgnoresBlankAndEndsWithSlash()
        {
            // ServerBaseUrl is static, so the finally block restores the default for the tests
            // that follow.
            try
            {
                AppInfo.SetServerBaseUrl(" http://127.0.0.1:8080/api ");
                Assert.Equal("http://127.0.0.1:8080/api/", AppInfo.ServerBaseUrl);
                AppInfo.SetServerBaseUrl("  ");
                Assert.Equal("http://127.0.0.1:8080/api/", AppInfo.ServerBaseUrl);
            }
            finally { AppInfo.SetServerBaseUrl(AppInfo.DefaultServerBaseUrl); }
        }
    }
}
