/*
 * Turns one relay request from a courier POS device into an HTTP-style status and a JSON envelope.
 * Handle splits the route and picks one of four operations: list orders, open an order, report an
 * order error, or record a sale. Each result goes through Ok or Error, so the device gets the same
 * {status, data or error, metadata} shape. Order lookups and changes go through OrderStore,
 * ToCloudLinkDocument builds the order document the device receives, and Sale closes the order
 * with MarkPaid. An exception thrown inside a branch ends as a 500 envelope and does not reach the
 * caller.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorraLia.HuginS1.CloudLink
{
    /// <summary>Aktarma sunucusundan gelen bir istek.</summary>
    public class RelayRequest
    {
        /// <summary>Cevabı sunucuda eşleştirmek için benzersiz kimlik.</summary>
        public long Id { get; set; }
        public string SerialNo { get; set; }   // isteği gönderen cihaz
        public string Method { get; set; }    // GET | POST
        public string Route { get; set; }
        public string Body { get; set; }
        public bool Async { get; set; }
    }

    public static class CloudLinkHandler
    {
        /// <summary>
        /// Routes on the lowercased first segment, the segment count and the exact method text. The
        /// method is compared case-sensitively, so callers must pass it in uppercase, as
        /// CloudLinkRelay does. Anything that matches no route gets 405, with the method and route
        /// echoed in the description.
        /// </summary>
        public static (int status, JObject body) Handle(RelayRequest r)
        {
            try
            {
                // Empty segments are dropped, so "/orders/" and "orders" both give one segment.
                // Unescaping runs after the split, so an encoded slash in an order id stays inside
                // its segment. A null route gives no segments and falls through to 405.
                var parts = (r.Route ?? "")
                    .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString)
                    .ToList();
                var seg = parts.Count > 0 ? parts[0].ToLowerInvariant() : "";

                // GET /orders
                if (seg == "orders" && parts.Count == 1 && r.Method == "GET")
                    return ListOrders(r.SerialNo);

                // GET /orders/{orderId}
                if (seg == "orders" && parts.Count == 2 && r.Method == "GET")
                    return GetOrder(parts[1], r.SerialNo);

                // POST /orders/{orderId}/result
                if (seg == "orders" && parts.Count == 3 && r.Method == "POST" &&
                    parts[2].Equals("result", StringComparison.OrdinalIgnoreCase))
                    return OrderResult(parts[1], r);

                // POST /sales
                if (seg == "sales" && parts.Count == 1 && r.Method == "POST")
                    return Sale(r);

                return Error(405, "ERR_INVALID_METHOD", "Desteklenmeyen işlem", r.Method + " " + r.Route);
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the device gets only its message.
                Logger.Error($"Kurye isteği işlenemedi ({r.Method} {r.Route}): {ex}");
                return Error(500, "ERR_INTERNAL", "Program hatası", ex.Message);
            }
        }

        /// <summary>
        /// Lists only the orders that VisibleToDevice allows for this serial number, oldest first
        /// by CreatedAt. Each amount is formatted with NumberUtil.ToHuginAmount.
        /// </summary>
        private static (int status, JObject body) ListOrders(string serialNo)
        {
            var data = new JArray(
                OrderStore.All()
                          .Where(o => OrderStore.VisibleToDevice(o, serialNo))
                          .OrderBy(o => o.CreatedAt)
                          .Select(o => new JObject {
                              ["orderId"] = o.OrderId,
                              ["orderName"] = o.OrderName,
                              ["amount"] = NumberUtil.ToHuginAmount(o.NetTotal)
                          }));
            return Ok(new JObject { ["orders"] = data });
        }

        private static (int status, JObject body) GetOrder(string orderId, string serialNo)
        {
            // ClaimForDevice returns null when the id is not among the orders this device may
            // open, and that case becomes a 404 reply.
            var order = OrderStore.ClaimForDevice(orderId, serialNo);
            if (order == null)
                return Error(404, "ERR_ORDER_NOT_FOUND", "Sipariş bulunamadı", orderId + " ödenebilir siparişler arasında yok.");

            Logger.Info($"Kurye cihazı siparişi açtı: {order.OrderId} ({order.OrderName}) {NumberUtil.ToTurkish(order.NetTotal)} TL · {serialNo}");
            return Ok(ToCloudLinkDocument(order));
        }

        private static (int status, JObject body) OrderResult(string orderId, RelayRequest r)
        {
            // A blank body becomes a default message; otherwise the trimmed text is cut to 300
            // characters before it is stored and logged.
            var detail = string.IsNullOrWhiteSpace(r.Body) ? "Cihaz hata bildirdi" : r.Body.Trim();
            if (detail.Length > 300) detail = detail.Substring(0, 300);

            OrderStore.Update(orderId, o =>
            {
                // Only an order still in New state takes the error. For any other state the update
                // does nothing, yet the device still gets a success reply.
                if (o.State != OrderState.New) return;
                o.LastError = detail;
                o.DeviceFetchedAt = null;
            });
            Logger.Warning($"Kurye cihazı ({r.SerialNo}) sipariş {orderId} için hata bildirdi: {detail}");
            // Ok with null data sends an envelope with no data member.
            return Ok(null);
        }

        private static (int status, JObject body) Sale(RelayRequest r)
        {
            JObject body;
            // An empty or non-JSON body makes Parse throw JsonException, and the reply is 400
            // ERR_DATA_CORRUPT with no order changed.
            try { body = JObject.Parse(r.Body ?? ""); }
            catch (JsonException ex) { return Error(400, "ERR_DATA_CORRUPT", "Mesaj hatalı", ex.Message); }

            var orderId = body.Value<string>("orderId");
            // A missing status counts as COMPLETED. The trimmed, uppercased form is compared, so "
            // void " matches VOID.
            var status = (body.Value<string>("status") ?? "COMPLETED").Trim().ToUpperInvariant();
            var receiptNo = AsInt(body["receiptNo"]);
            // With zNo 12 and receiptNo 7 the receipt id becomes "0012_0007". With only receiptNo
            // 7 it is "7". Without receiptNo it is null, even when zNo is present.
            var zNo = AsInt(body["zNo"]);
            // Fiş kimliği cihazın bildirdiği Z no ve fiş no'dan oluşturulur.
            var receiptId = (receiptNo.HasValue && zNo.HasValue) ? $"{zNo:0000}_{receiptNo:0000}" : (receiptNo.HasValue ? receiptNo.ToString() : null);
            // Prefers totals.netTotal, then totals.documentTotal, and falls back to 0 when neither
            // parses as a number.
            var total = Amount(body.SelectToken("totals.netTotal")) ?? Amount(body.SelectToken("totals.documentTotal")) ?? 0m;

            // When Get finds no order, the sale is not rejected. The raw body is logged so it can
            // be followed up, and the device still gets a confirmation code.
            var order = OrderStore.Get(orderId);
            if (order == null)
            {
                // Bu makinede açılmamış/kaydı silinmiş sipariş; loga düşürüyoruz ki elle toparlanabilsin.
                Logger.Warning($"Kurye cihazı ({r.SerialNo}) kayıtlı olmayan sipariş için satış bildirdi: {orderId ?? "-"} {status} {NumberUtil.ToTurkish(total)} TL. Ham kayıt: " + body.ToString(Formatting.None));
                // The confirmation code is "BP", then the local time as yyMMddHHmmss, then the
                // receipt number padded to four digits, so receipt 7 ends in "0007". With no
                // receipt number the code ends after the time.
                return Ok(new JObject { ["confirmationCode"] = "BP" + DateTime.Now.ToString("yyMMddHHmmss") + receiptNo?.ToString("0000") });
            }

            // VOID and CANCELLED leave the order unpaid. Only an order still in New state gets its
            // device fetch cleared and an error note, as in OrderResult.
            if (status == "VOID" || status == "CANCELLED")
            {
                OrderStore.Update(order.OrderId, o =>
                {
                    if (o.State != OrderState.New) return;
                    o.DeviceFetchedAt = null;
                    o.LastError = "Kurye cihazında iptal edildi";
                });
                Logger.Warning($"Sipariş {order.OrderId} kurye cihazında ({r.SerialNo}) iptal edildi; sipariş açık kalmaya devam ediyor.");
            }
            else
            {
                // For example, an order of 100.00 paid as 99.98 differs by 0.02 and is logged. The
                // sale is still recorded with the device's total, not the order's.
                if (Math.Abs(total - order.NetTotal) > 0.01m)
                    Logger.Warning($"Sipariş {order.OrderId} tutarı {NumberUtil.ToTurkish(order.NetTotal)} TL, kurye cihazında ödenen {NumberUtil.ToTurkish(total)} TL.");
                // Only whitelisted payment fields are passed on, and a missing or non-array
                // payments member becomes an empty array.
                OrderStore.MarkPaid(order.OrderId, receiptId, total, "DEVICE", r.SerialNo, CleanPayments(body["payments"] as JArray));
            }

            return Ok(new JObject { ["confirmationCode"] = "BP" + DateTime.Now.ToString("yyMMddHHmmss") + receiptNo?.ToString("0000") });
        }

        /// <summary>
        /// Builds the document the device receives from the stored DocumentBody. The document and
        /// net totals fall back to order.NetTotal when the stored totals lack them. Items are
        /// deep-cloned from the stored body, footerNotes is always empty, and saleType defaults to
        /// RECEIPT.
        /// </summary>
        public static JObject ToCloudLinkDocument(RestaurantOrder order)
        {
            var doc    = order.DocumentBody ?? new JObject();
            var totals = doc["totals"] as JObject ?? new JObject();

            var outTotals = new JObject { ["documentTotal"] = totals["documentTotal"] ?? NumberUtil.ToHuginAmount(order.NetTotal) };
            var discounts = totals["discounts"] as JArray;
            // All discount lines are summed with NumberUtil.Parse into one discount entry noted
            // INDIRIM. No entry is added when the array is absent or empty.
            if (discounts != null && discounts.Count > 0)
            {
                var sum = discounts.Sum(d => NumberUtil.Parse(d.Value<string>("amount")));
                outTotals["discount"] = new JObject { ["amount"] = NumberUtil.ToHuginAmount(sum), ["note"] = "INDIRIM" };
            }
            outTotals["netTotal"] = totals["netTotal"] ?? NumberUtil.ToHuginAmount(order.NetTotal);

            // Ödeme CloudLinkHandler.Sale içinde MarkPaid ile tamamlanıyor.
            var outDoc = new JObject {
                ["orderId"] = order.OrderId,
                ["orderName"] = order.OrderName,
                ["saleType"] = doc["saleType"] ?? "RECEIPT",
                ["items"] = doc["items"]?.DeepClone() ?? new JArray(),
                ["totals"] = outTotals,
                ["footerNotes"] = new JArray()
            };
            // invoiceId and customer are copied only when the stored document has them.
            if (doc["invoiceId"] != null) outDoc["invoiceId"] = doc["invoiceId"].DeepClone();
            if (doc["customer"] != null) outDoc["customer"] = doc["customer"].DeepClone();
            return outDoc;
        }

        /// <summary>
        /// Copies only the listed payment keys into new objects and skips keys that are absent or
        /// JSON null, so any other field the device sends is dropped. Non-object entries are
        /// ignored, but an object with none of the keys still adds an empty object. An amount is
        /// reformatted through ToHuginAmount, and one that does not parse becomes 0.
        /// </summary>
        private static JArray CleanPayments(JArray payments)
        {
            var allowed = new[] { "type", "amount", "paymentId", "transactionTime", "bankId", "bankReferenceNo",
                                  "authorizationCode", "cardBIN", "panSuffix", "installmentCount", "terminalId", "merchantId" };
            var arr = new JArray();
            foreach (var p in (payments ?? new JArray()).OfType<JObject>())
            {
                var o = new JObject();
                foreach (var key in allowed)
                    if (p[key] != null && p[key].Type != JTokenType.Null) o[key] = p[key].DeepClone();
                if (o["amount"] != null) o["amount"] = NumberUtil.ToHuginAmount(Amount(o["amount"]) ?? 0m);
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>
        /// Parses the token's text as an int: "12" gives 12, while "12.5", other text, or a missing
        /// or null token give null.
        /// </summary>
        private static int? AsInt(JToken t) => t == null || t.Type == JTokenType.Null ? (int?)null
            : (int.TryParse(t.ToString(), out var v) ? v : (int?)null);

        /// <summary>
        /// Parses the token's invariant-culture text as a decimal, so "12.50" gives 12.50.
        /// Unparsable text gives null, which lets callers chain fallbacks with ??.
        /// </summary>
        private static decimal? Amount(JToken t) => t == null ? (decimal?)null
            : (decimal.TryParse(Convert.ToString(t, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : (decimal?)null);

        /// <summary>
        /// Local time with its UTC offset, stamped into every envelope.
        /// </summary>
        private static JObject Metadata() => new JObject {
            ["timestamp"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")
        };

        /// <summary>
        /// Success envelope, always HTTP 200.
        /// </summary>
        private static (int status, JObject body) Ok(JObject data)
        {
            var body = new JObject { ["status"] = "SUCCESS" };
            if (data != null) body["data"] = data;
            body["metadata"] = Metadata();
            return (200, body);
        }

        /// <summary>
        /// Error envelope: the given HTTP status is passed through, and the body carries status
        /// ERROR plus code, title and description.
        /// </summary>
        private static (int status, JObject body) Error(int status, string code, string title, string description)
        {
            var body = new JObject {
                ["status"] = "ERROR",
                ["error"]  = new JObject { ["code"] = code, ["title"] = title, ["description"] = description },
                ["metadata"] = Metadata()
            };
            return (status, body);
        }
    }
}
