/*
 * Carries the outcome of a device operation, and ToPipeJson flattens it into the reply sent back
 * to clients. That reply holds a Code flag, a message, three money amounts, and optional invoice
 * and order fields. Fail builds the error form of the response.
 */
namespace TorraLia.HuginS1.Integration
{
    /// <summary>ÖKC cevabı.</summary>
    public class StockResponse
    {
        public const string Success = "SUCCESS";
        public const string Error = "ERROR";

        public string Status { get; set; }
        public string Islem { get; set; }
        public string Message { get; set; }
        public string ErrorCode { get; set; }

        /// <summary>
        /// PaymentIncomplete makes ToPipeJson report Code 0 even when Status is SUCCESS.
        /// </summary>
        public bool PaymentOpen { get; set; }
        public bool PaymentIncomplete { get; set; }
        public string DocumentId { get; set; }

        public string ReceiptNo { get; set; }
        public string ZNo { get; set; }
        public string FisNo { get; set; }
        public string InvoiceId { get; set; }
        public string AuthorizationCode { get; set; }
        public string TransactionId { get; set; }
        public int HttpStatus { get; set; }
        public decimal ToplamTutar { get; set; }
        public decimal Odenen { get; set; }
        public decimal KalanOdeme { get; set; }
        public object Data { get; set; }

        #region Sipariş alanları (kayıt cihazı)

        /// <summary>Sipariş no.</summary>
        public string OrderId { get; set; }
        /// <summary>Sipariş durumu.</summary>
        public string OrderStatus { get; set; }

        /// <summary>Sipariş detay nesnesi; alanları istemci cevabına eklenir.</summary>
        public Newtonsoft.Json.Linq.JObject OrderInfo { get; set; }
        /// <summary>Sipariş listesi.</summary>
        public Newtonsoft.Json.Linq.JArray Orders { get; set; }

        #endregion

        /// <summary>İstemciye döndürülen sade JSON (tüm istemcilerde standart).</summary>
        public string ToPipeJson()
        {
            // Code is "1" only for SUCCESS with no incomplete payment; a null Status or any other
            // value gives "0".
            var result = new Newtonsoft.Json.Linq.JObject
            {
                ["Code"] = Status == Success && !PaymentIncomplete ? "1" : "0",
                ["Message"] = Message ?? "",
                ["ToplamTutar"] = Money(ToplamTutar),
                ["Odenen"] = Money(Odenen),
                ["KalanOdeme"] = Money(KalanOdeme)
            };
            // FaturaNo appears only when an invoice id is set. When OrderId is set but the status
            // is null, OrderStatus is sent as an empty string.
            if (!string.IsNullOrEmpty(InvoiceId)) result["FaturaNo"] = InvoiceId;
            if (OrderId != null)
            {
                result["OrderId"] = OrderId;
                result["OrderStatus"] = OrderStatus ?? "";
            }
            // Sipariş detayı alanları eklenir; mevcut standart alanlar ezilmez.
            if (OrderInfo != null)
                foreach (var p in OrderInfo.Properties())
                    if (result[p.Name] == null) result[p.Name] = p.Value.DeepClone();
            if (Orders != null) result["Orders"] = Orders;
            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Rounds half away from zero, then adds 0.00M so the decimal keeps at least two places in
        /// the JSON: 12.345 becomes 12.35, and 7 becomes 7.00.
        /// </summary>
        private static decimal Money(decimal value) => System.Math.Round(value, 2, System.MidpointRounding.AwayFromZero) + 0.00M;

        /// <summary>
        /// ErrorCode stays null unless given, and all amounts stay 0.
        /// </summary>
        public static StockResponse Fail(string islem, string message, string code = null) => new StockResponse
        {
            Status = Error,
            Islem = islem,
            Message = message,
            ErrorCode = code
        };
    }
}
