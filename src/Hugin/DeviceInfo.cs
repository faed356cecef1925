/*
 * Turns the JSON returned for the device settings into a flat DeviceInfo holding the serial
 * number, licence expiry, merchant tax id and name, and the department list. FromSettings reads
 * each field tolerantly: a field the JSON lacks stays null, and a department the JSON lacks is
 * left out of the list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TorraLia.HuginS1.Hugin
{
    /// <summary>Cihaz ayarlarından çıkarılan sade bilgiler.</summary>
    public class DeviceInfo
    {
        public string SerialNo { get; set; }
        public string MerchantName { get; set; }
        public string MerchantTaxId { get; set; }
        public string LicenceExpirationDate { get; set; }
        public List<DepartmentInfo> Departments { get; set; } = new List<DepartmentInfo>();

        /// <summary>
        /// A null token yields an empty instance whose Departments list is empty, not null.
        /// </summary>
        public static DeviceInfo FromSettings(JToken data)
        {
            var info = new DeviceInfo();
            if (data == null) return info;
            info.SerialNo = data.Value<string>("serialNo");
            info.LicenceExpirationDate = data.Value<string>("licenceExpirationDate");
            if (data["merchant"] is JObject merchant)
            {
                info.MerchantTaxId = merchant.Value<string>("taxId");
                // The merchant name is built from the first two header lines, each trimmed, with
                // blank lines dropped, joined by a space. For example, ["  SHOP ", ""] gives
                // "SHOP".
                if (merchant["header"] is JArray header)
                    info.MerchantName = string.Join(" ", header.Take(2).Select(h => h.ToString().Trim()).Where(h => h.Length > 0));
            }
            if (data["departments"] is JArray depts)
                foreach (var d in depts.OfType<JObject>())
                {
                    int? no = d.Value<int?>("id");
                    if (no.HasValue) info.Departments.Add(new DepartmentInfo { Id = no.Value, Name = d.Value<string>("name"), VatRate = d.Value<int?>("vatRate") ?? 0 });
                }
            return info;
        }
    }
}
