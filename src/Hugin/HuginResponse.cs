/*
 * Carries a device reply as HTTP status, envelope status, data and error fields, and derives from
 * them the categories callers branch on. Success needs a 2xx code other than 206 and a status that
 * is not ERROR in any letter case. Status 206 is reported separately as partial, and status 0 as a
 * network error. ErrorMessage picks the most specific readable text, and DataString reads dotted
 * paths out of Data for the active-document checks.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;

namespace TorraLia.HuginS1.Hugin
{
    /// <summary>Cihazdan gelen zarf: { status, data, error, metadata }</summary>
    public class HuginResponse
    {
        public int HttpStatus { get; set; }
        public string Status { get; set; }
        public JToken Data { get; set; }
        public JObject Body { get; set; }
        public string Raw { get; set; }

        public string ErrorCode { get; set; }
        public string ErrorTitle { get; set; }
        public string ErrorDescription { get; set; }

        /// <summary>İstek bitmeden kesildi mi (zaman aşımı)</summary>
        public bool IsTimeout { get; set; }

        public bool IsNetworkError => HttpStatus == 0;

        public bool IsSuccess =>
            HttpStatus >= 200 && HttpStatus < 300 && HttpStatus != 206
            && !string.Equals(Status, "ERROR", StringComparison.OrdinalIgnoreCase);
        public bool IsPartial => HttpStatus == 206;

        /// <summary>
        /// Picks text in this order: title and description joined by " - ", either one alone, a
        /// fixed hint for DEVICE_OFFLINE, the code with the HTTP status and its description, the
        /// HTTP status alone, and last a cannot-reach text when the status is 0. For example, code
        /// "E1" with HTTP 503 and no title gives "E1 (HTTP 503 " plus the 503 description and ")".
        /// On success it returns null.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                if (IsSuccess) return null;

                if (!string.IsNullOrEmpty(ErrorTitle) && !string.IsNullOrEmpty(ErrorDescription))
                    return ErrorTitle + " - " + ErrorDescription;
                if (!string.IsNullOrEmpty(ErrorTitle)) return ErrorTitle;
                if (!string.IsNullOrEmpty(ErrorDescription)) return ErrorDescription;

                if (ErrorCode == "DEVICE_OFFLINE")
                    return "Cihaz TSM Gateway'e bağlı değil (DEVICE_OFFLINE). Cihazın internet bağlantısını ve Cloud/Gateway modunun açık olduğunu kontrol edin.";

                if (!string.IsNullOrEmpty(ErrorCode)) return $"{ErrorCode} (HTTP {HttpStatus} {DescribeStatus(HttpStatus)})";
                if (HttpStatus > 0)
                    return $"HTTP {HttpStatus} {DescribeStatus(HttpStatus)}";
                return "Cihaza ulaşılamadı";
            }
        }

        /// <summary>Cihazda açık belge (activeDocument.documentId).</summary>
        public string ActiveDocumentId
        {
            get
            {
                string id = DataString("activeDocument.documentId");
                // An id made only of whitespace counts as no active document.
                return string.IsNullOrWhiteSpace(id) ? null : id;
            }
        }

        /// <summary>Cihazda açık bir belge var mı (state = DOC).</summary>
        public bool HasActiveDocument => ActiveDocumentId != null || DataString("state") == "DOC";

        /// <summary>Operatör cihaz ekranda belgeyi/ödemeyi iptal etti (hata kodu 80 ya da başlıkta "vazgeç").</summary>
        public bool IsUserCancelled =>
            !IsSuccess && (ErrorCode == "80"
                           || (ErrorTitle ?? "").IndexOf("vazgeç", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Cihazın durumu bizim yerel durumumuzla uyuşmuyor (ör. cihazda başka aktif belge var).</summary>
        public bool IsConflict => HttpStatus == 409 || ErrorCode == "ERR_INVALID_STATE";

        /// <summary>Mesaj içeriği/verisi cihazdan red aldı; operatör isteği düzeltip tekrar göndermeli.</summary>
        public bool IsDataError
        {
            get
            {
                // Checks run in order: success or partial is never a data error, and any HTTP 400
                // is one. Otherwise the code must contain MISMATCH (case-sensitive) or be one of
                // the listed codes, and no code means false.
                if (IsSuccess || IsPartial) return false;
                if (HttpStatus == 400) return true;
                if (string.IsNullOrEmpty(ErrorCode)) return false;
                if (ErrorCode.Contains("MISMATCH")) return true;
                switch (ErrorCode)
                {
                    case "ERR_DATA_CORRUPT":
                    case "ERR_INVALID_SALE":
                    case "ERR_INVALID_PRM":
                    case "ERR_INVALID_ADJ":
                    case "ERR_INVALID_PAYMENT":
                    case "ERR_INVALID_VATRATE":
                    case "ERR_INVALID_BARCODE":
                    case "ERR_RCPT_SALE_COUNT":
                    case "ERR_INVALID_QUANTITY":
                    case "ERR_RCPT_TOTAL_LIMIT":
                    case "ERR_INVALID_AMOUNT":
                    case "ERR_CURRENCY_NOT_DEFINED":
                        return true;
                }
                return false;
            }
        }

        public string DataString(string path)
        {
            // Returns null for a missing path or a JSON null; objects and arrays come back as
            // their JSON text.
            var value = Data?.SelectToken(path);
            if (value == null || value.Type == JTokenType.Null) return null;
            return value.ToString();
        }

        public static string DescribeStatus(int status)
        {
            switch (status)
            {
                case 400: return "Geçersiz istek";
                case 401: return "Yetkilendirme hatası (VKN / Donanım ID / Sicil No eşleşmiyor ya da token geçersiz)";
                case 403: return "Erişim reddedildi";
                case 404: return "Kaynak bulunamadı";
                case 405: return "İzin verilmeyen işlem";
                case 408: return "Zaman aşımı";
                case 409: return "Çakışma (cihazda başka aktif belge var)";
                case 417: return "Beklenti karşılanamadı (ör. ödeme reddedildi / yetersiz bakiye)";
                case 500: return "Cihaz/sunucu hatası";
                case 503: return "Cihaz meşgul veya kullanılamıyor";
                // Other codes use the HttpStatusCode name, so 502 gives "BadGateway". A number
                // with no enum member prints as the number itself.
                default: return ((HttpStatusCode)status).ToString();
            }
        }
    }
}
