/*
 * A shared request payload for every operation, selected by Islem. It holds line items, the
 * payment split, optional customer and address details, and order fields. Amounts and quantities
 * are kept as strings in Turkish decimal format, the way the ServiceTests builders fill them (for
 * example "0,00").
 */
using System.Collections.Generic;

namespace TorraLia.HuginS1.Integration
{
    /// <summary>Ortak istek paketi.</summary>
    public class StockRequest
    {
        /// <summary>NEW | OPEN | PAYMENT | ORDER | ORDERPAY</summary>
        public string Islem { get; set; }

        /// <summary>
        /// Line items; the payment and order-payment builders leave this null.
        /// </summary>
        public List<StockProduct> Products { get; set; }

        public int FisheType { get; set; }
        public string VKN { get; set; }
        public string Serial { get; set; }
        /// <summary>1 nakit, 2 kart, 3 parçalı ödeme.</summary>
        public int SaleType { get; set; }
        public string QR { get; set; }
        public string BankId { get; set; }

        /// <summary>
        /// ServiceTests sets TotalPrice to cash plus credit. Orders are the exception: they set
        /// only TotalPrice and leave the other two null.
        /// </summary>
        public string TotalPrice { get; set; }
        public string CashPrice { get; set; }
        public string CreditPrice { get; set; }
        public string Discount { get; set; }

        public string CustomerName { get; set; }
        public string TaxOffice { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string CustomerCode { get; set; }
        public string Street { get; set; }
        public string BuildingNo { get; set; }
        public string DoorNo { get; set; }
        public string District { get; set; }
        public string City { get; set; }
        public string Country { get; set; }

        /// <summary>
        /// ServiceTests fills this only for sale requests, as SERVIS- followed by a timestamp.
        /// </summary>
        public string RefNo { get; set; }

        public string ReceiptNo { get; set; }

        #region Sipariş alanları (kayıt cihazı)

        /// <summary>Sipariş ID.</summary>
        public string OrderId { get; set; }
        /// <summary>Açılacak siparişin adı.</summary>
        public string OrderName { get; set; }

        #endregion
    }

    /// <summary>Stock isteğindeki ürün kalemi.</summary>
    public class StockProduct
    {
        public string ProductName { get; set; }
        /// <summary>
        /// Quantity and price are strings; ServiceTests writes quantity with three decimals, e.g.
        /// "2,000".
        /// </summary>
        public string ProductCount { get; set; }
        public string ProductPrice { get; set; }

        /// <summary>
        /// ServiceTests uses 0 for plain items and 1 for the item with a fractional quantity.
        /// </summary>
        public int ProductType { get; set; }

        /// <summary>Departman id.</summary>
        public int ProductKdv { get; set; }
        public string Indirim { get; set; }
        /// <summary>Ürün barkodu.</summary>
        public string Barcode { get; set; }
    }
}
