/*
 * Loads settings and saves any secrets given on the command line. If the device settings are
 * complete, it reads the device settings once. It starts the courier relay when a relay is
 * configured, then blocks until Ctrl+C and stops the relay. A failed device read is only logged,
 * and the relay still starts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorraLia.HuginS1.CloudLink;
using TorraLia.HuginS1.Hugin;

namespace TorraLia.HuginS1
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settings = AppSettings.Load();
            bool secretsChanged = false;
            // The loop stops one short of the end, so a flag given last with no value is ignored.
            // The ++i skips over the value. Example: ["--relay-key","K"] sets the key at i=0 and
            // the loop then ends.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--tsm-token") { settings.TsmToken = args[++i]; secretsChanged = true; }
                else if (args[i] == "--relay-key") { settings.RelayKey = args[++i]; secretsChanged = true; }
            }
            // Settings are saved only when a secret was actually given.
            if (secretsChanged)
            {
                settings.Save();
                Logger.Info("Gizli bilgiler ayar dosyasına korumalı olarak kaydedildi.");
            }
            AppInfo.SetServerBaseUrl(settings.ServerBaseUrl);
            Logger.Info($"TorraLia Hugin S1 {AppInfo.VersionText} başlatıldı.");

            // Waits synchronously on the async read before the relay starts.
            if (settings.IsConfigured)
                ReadDeviceAsync(settings).GetAwaiter().GetResult();
            else
                Logger.Warning("Cihaz ayarları eksik: settings.json içinde SoftwareId, HardwareId, SerialNo ve yerel modda DeviceIp, bulut modunda --tsm-token girilmelidir.");

            CloudLinkRelay relay = null;
            if (settings.IsRelayConfigured)
            {
                var client = new RelayClient(settings.RelayServerUrl, settings.RelayKey);
                // The factory returns the same RelayClient every time it is called.
                relay = new CloudLinkRelay(() => client);
                relay.Start();
            }

            var exit = new ManualResetEvent(false);
            // Setting Cancel keeps the process alive after Ctrl+C, so the relay is stopped and the
            // last line is logged.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; exit.Set(); };
            exit.WaitOne();
            relay?.Stop();
            Logger.Info("Program kapatıldı.");
        }

        private static async Task ReadDeviceAsync(AppSettings settings)
        {
            using (var client = new HuginClient(settings))
            {
                var response = await client.GetSettingsAsync().ConfigureAwait(false);
                if (!response.IsSuccess)
                {
                    Logger.Error("Cihaz ayarları okunamadı: " + response.ErrorMessage);
                    return;
                }
                var info = DeviceInfo.FromSettings(response.Data);
                // A missing merchant name is stored as an empty string.
                settings.MerchantName = info.MerchantName ?? "";
                settings.Departments = info.Departments;
                // Saved only after a successful read, together with the merchant name and
                // departments.
                settings.LastPairedAt = DateTime.Now;
                settings.Save();
                Logger.Success($"Cihaz bağlandı: {info.MerchantName} (VKN {info.MerchantTaxId})");
                Logger.Info("Departmanlar: " + string.Join(", ", info.Departments.Select(d => $"{d.Id} {d.Name} %{d.VatRate}")));
            }
        }
    }
}
