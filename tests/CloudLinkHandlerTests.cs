/*
 * Tests CloudLinkHandler.Handle and OrderStore against a temporary data directory, which decides
 * where OrderStore finds orders.json. The seed data has four orders: A2 and A1 new and unclaimed,
 * B1 claimed by SN2, and P1 paid. The tests cover per-device listing and claiming, the document
 * built for a device, sale completion and void, error answers for bad JSON and unknown routes, and
 * persistence of claims.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TorraLia.HuginS1.CloudLink;
using Xunit;

namespace TorraLia.HuginS1.Tests
{
    public class CloudLinkHandlerTests
    {
        /// <summary>
        /// A2 comes before A1 in the file, though A1 was created earlier. A1's discounts mix "6,50"
        /// and "3.50" so both decimal separators are parsed; they add up to 10.
        /// </summary>
        private const string Orders = @"[
            { ""OrderId"": ""A2"", ""OrderName"": ""Masa 2"", ""NetTotal"": 40.00, ""CreatedAt"": ""2026-12-18T12:05:00"", ""State"": ""New"" },
            { ""OrderId"": ""A1"", ""OrderName"": ""Masa 1"", ""NetTotal"": 100.00, ""CreatedAt"": ""2026-12-18T12:00:00"", ""State"": ""New"",
              ""DocumentBody"": { ""items"": [ { ""name"": ""Pide"", ""price"": 110.00 } ], ""invoiceId"": ""F1"",
                                  ""totals"": { ""documentTotal"": 110.00, ""discounts"": [ { ""amount"": ""6,50"" }, { ""amount"": ""3.50"" } ], ""netTotal"": 100.00 } } },
            { ""OrderId"": ""B1"", ""OrderName"": ""Paket"", ""NetTotal"": 20, ""CreatedAt"": ""2026-12-18T11:00:00"", ""State"": ""New"",
              ""DeviceFetchedAt"": ""2026-12-18T11:01:00"", ""DeviceSerialNo"": ""SN2"" },
            { ""OrderId"": ""P1"", ""OrderName"": ""Ödendi"", ""NetTotal"": 30, ""CreatedAt"": ""2026-12-18T10:00:00"", ""State"": ""Paid"" } ]";

        private static TempDataDirectory WithOrders()
        {
            var data = new TempDataDirectory();
            File.WriteAllText(Path.Combine(data.Path, "orders.json"), Orders);
            return data;
        }

        /// <summary>
        /// Sends one relay request with id 1, by default from device SN1.
        /// </summary>
        private static (int status, JObject body) Call(string method, string route, string serialNo = "SN1", string body = null) =>
            CloudLinkHandler.Handle(new RelayRequest { Id = 1, Method = method, Route = route, SerialNo = serialNo, Body = body });

        /// <summary>
        /// Returns the order ids in the order the handler listed them.
        /// </summary>
        private static string[] Listed(string serialNo) =>
            ((JArray)Call("GET", "/orders", serialNo).body.SelectToken("data.orders")).Select(o => (string)o["orderId"]).ToArray();

        [Fact]
        public void Orders_ListedPerDevice_OpenClaims_ResultReleases()
        {
            using (WithOrders())
            {
                var list = Call("GET", "/orders");
                Assert.Equal(200, list.status);
                // The list follows CreatedAt, not file order: A1 (12:00) before A2 (12:05). P1 is
                // hidden because it is paid, and B1 because SN2 holds it.
                Assert.Equal(new[] { "A1", "A2" }, Listed("SN1"));
                // The listed amount is A1's NetTotal.
                Assert.Equal(100.00m, list.body.SelectToken("data.orders[0].amount").Value<decimal>());
                // SN2 also sees its own claim B1, created at 11:00, so it comes first.
                Assert.Equal(new[] { "B1", "A1", "A2" }, Listed("SN2"));

                var open = Call("GET", "/orders/A1");
                Assert.Equal(200, open.status);
                var doc = (JObject)open.body["data"];
                Assert.Equal("A1", (string)doc["orderId"]);
                // saleType is not in the stored DocumentBody, so the handler supplies it.
                Assert.Equal("RECEIPT", (string)doc["saleType"]);
                Assert.Equal("Pide", (string)doc.SelectToken("items[0].name"));
                Assert.Equal(110m, (decimal)doc.SelectToken("totals.documentTotal"));
                // The two discounts, 6.50 and 3.50, are merged into one discount of 10.
                Assert.Equal(10m, (decimal)doc.SelectToken("totals.discount.amount"));
                Assert.Equal(100m, (decimal)doc.SelectToken("totals.netTotal"));
                Assert.Equal("F1", (string)doc["invoiceId"]);
                Assert.Null(doc["customer"]);
                // Opening the order claimed it for the calling device.
                Assert.Equal("SN1", OrderStore.Get("A1").DeviceSerialNo);

                // After SN1's claim, A1 drops out of SN2's list.
                Assert.Equal(new[] { "B1", "A2" }, Listed("SN2"));
                Assert.Equal(404, Call("GET", "/orders/A1", "SN2").status);
                // A paid order cannot be opened either.
                Assert.Equal(404, Call("GET", "/orders/P1").status);

                // The result text is trimmed, stored as LastError, and releases the claim.
                Assert.Equal(200, Call("POST", "/orders/A1/RESULT", body: " Kart reddedildi ").status);
                var released = OrderStore.Get("A1");
                Assert.Null(released.DeviceFetchedAt);
                Assert.Equal("Kart reddedildi", released.LastError);
                // Once released, A1 is visible to SN2 again in its CreatedAt position.
                Assert.Equal(new[] { "B1", "A1", "A2" }, Listed("SN2"));
            }
        }

        [Fact]
        public void Order_WithoutDocument_TakesTotalsFromOrder()
        {
            using (WithOrders())
            {
                // A2 has no DocumentBody, so both totals come from its NetTotal of 40, with no
                // discount and no items.
                var doc = (JObject)Call("GET", "/orders/A2").body["data"];
                Assert.Equal(40m, (decimal)doc.SelectToken("totals.documentTotal"));
                Assert.Equal(40m, (decimal)doc.SelectToken("totals.netTotal"));
                Assert.Null(doc.SelectToken("totals.discount"));
                Assert.Empty((JArray)doc["items"]);
            }
        }

        [Fact]
        public void Sale_Completed_MarksPaidWithCleanPayments()
        {
            var culture = CultureInfo.CurrentCulture;
            // The sale runs under tr-TR, so any parsing or formatting that depends on the current
            // culture would show up in the asserted values.
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                SaleCompleted();
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        private static void SaleCompleted()
        {
            using (WithOrders())
            {
                Call("GET", "/orders/A1");
                // documentTotal is sent as a string and netTotal with three decimals. The payment
                // has an extra decimal and a card number.
                var sale = Call("POST", "/sales", body:
                    "{\"orderId\":\"A1\",\"receiptNo\":7,\"zNo\":3,\"totals\":{\"documentTotal\":\"110\",\"netTotal\":99.995}," +
                    "\"payments\":[{\"type\":\"EFT_POS\",\"amount\":100.004,\"authorizationCode\":\"123456\",\"cardNumber\":\"4111111111111111\"}]}");
                Assert.Equal(200, sale.status);
                // The code is "BP", twelve digits, then the receipt number 7 padded to four
                // digits.
                Assert.Matches("^BP\\d{12}0007$", (string)sale.body.SelectToken("data.confirmationCode"));

                var paid = OrderStore.Get("A1");
                Assert.Equal(OrderState.Paid, paid.State);
                // The receipt id is the Z number and the receipt number, each padded to four
                // digits.
                Assert.Equal("0003_0007", paid.ReceiptId);
                // PaidTotal keeps the reported 99.995 unrounded, while the payment amount 100.004
                // is stored as 100.00.
                Assert.Equal(99.995m, paid.PaidTotal);
                Assert.Equal("DEVICE", paid.PaidBy);
                Assert.Equal("SN1", paid.PaidSerialNo);
                var payment = (JObject)paid.Payments.Single();
                // Only the listed payment fields are kept, so the card number is not saved.
                Assert.Null(payment["cardNumber"]);
                Assert.Equal("123456", (string)payment["authorizationCode"]);
                Assert.Equal(100.00m, (decimal)payment["amount"]);
                // A paid order disappears even from the device that holds it.
                Assert.DoesNotContain("A1", Listed("SN1"));
            }
        }

        [Fact]
        public void Sale_VoidReleasesOrder_UnknownOrderIsLogged()
        {
            using (WithOrders())
            {
                Call("GET", "/orders/A1");
                // A void releases the order and leaves it New, rather than marking it paid.
                Assert.Equal(200, Call("POST", "/sales", body: "{\"orderId\":\"A1\",\"status\":\"void\",\"receiptNo\":8}").status);
                var voided = OrderStore.Get("A1");
                Assert.Equal(OrderState.New, voided.State);
                Assert.Null(voided.DeviceFetchedAt);
                Assert.Equal("Kurye cihazında iptal edildi", voided.LastError);

                // A sale for an unknown order still gets 200 and a confirmation code, and is
                // written to the log.
                var unknown = Call("POST", "/sales", body: "{\"orderId\":\"X9\",\"receiptNo\":2,\"totals\":{\"netTotal\":12.5}}");
                Assert.Equal(200, unknown.status);
                Assert.NotNull(unknown.body.SelectToken("data.confirmationCode"));
                // The amount 12.5 appears in the log as "12,50", in Turkish format.
                Assert.Contains("kayıtlı olmayan sipariş için satış bildirdi: X9 COMPLETED 12,50 TL", File.ReadAllText(Logger.LogFile));
            }
        }

        [Fact]
        public void BadJsonAndUnknownRoutes_AreRefused()
        {
            using (WithOrders())
            {
                // Malformed JSON is refused with 400 before any route is handled.
                var bad = Call("POST", "/sales", body: "{ bozuk");
                Assert.Equal(400, bad.status);
                Assert.Equal("ERR_DATA_CORRUPT", (string)bad.body.SelectToken("error.code"));
                Assert.Equal("ERROR", (string)bad.body["status"]);

                var unknown = Call("PUT", "/orders");
                Assert.Equal(405, unknown.status);
                Assert.Equal("ERR_INVALID_METHOD", (string)unknown.body.SelectToken("error.code"));
                // Routes exist per method, so GET /sales is refused just like PUT /orders.
                Assert.Equal(405, Call("GET", "/sales").status);
            }
        }

        [Fact]
        public void Store_MissingFileIsEmpty_ClaimIsSaved()
        {
            using (var data = new TempDataDirectory())
            {
                // No orders.json yet: the store reads as empty and there is nothing to claim.
                Assert.Empty(OrderStore.All());
                Assert.Null(OrderStore.ClaimForDevice("A1", "SN1"));
                File.WriteAllText(Path.Combine(data.Path, "orders.json"), Orders);
                Assert.NotNull(OrderStore.ClaimForDevice("A1", "SN1"));
                // A second claim by the same device succeeds again.
                Assert.NotNull(OrderStore.ClaimForDevice("A1", "SN1"));
                Assert.Null(OrderStore.ClaimForDevice("A1", "SN2"));
                // The raw file is checked to confirm the claim was persisted under the class's
                // property names.
                var saved = JArray.Parse(File.ReadAllText(Path.Combine(data.Path, "orders.json")));
                var a1 = saved.Single(o => (string)o["OrderId"] == "A1");
                Assert.Equal("SN1", (string)a1["DeviceSerialNo"]);
                Assert.NotNull((System.DateTime?)a1["DeviceFetchedAt"]);
            }
        }
    }
}
