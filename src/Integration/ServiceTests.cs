/*
 * Builds the StockRequest payloads for a set of service test scenarios (cash, multi-item, card,
 * split, open sale, paying a pending sale, order and order payment) and checks the service
 * password. The sale builders split the amount across line items so that quantity times unit price
 * adds up exactly to it, taking department ids round-robin from the device's list. Sale and
 * Product do the shared formatting into Turkish decimal strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorraLia.HuginS1.Integration
{
    /// <summary>Yetkili servis bakımında yazar kasanın çalışma yeteneğini test eden senaryolar.</summary>
    public static class ServiceTests
    {
        private const string PasswordHash = "3455ca707dae219ee8f37fda3fada1951a55dfdfdf262349a420922901658fdf";

        /// <summary>
        /// Trims the input, treats null as empty, and prefixes a fixed text. It then compares the
        /// lowercase hex SHA-256 digest of the UTF-8 bytes with PasswordHash.
        /// </summary>
        public static bool CheckPassword(string password)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("TorraLia.HuginS1|" + (password ?? "").Trim())).Select(b => b.ToString("x2"))) == PasswordHash;
        }

        public const decimal MinAmount = 1.00M;

        /// <summary>
        /// Senaryoya göre test isteği üretir. <paramref name="departments"/>: cihazdaki departman
        /// id'leri (döngüsel kullanılır); <paramref name="pendingTotal"/>: ödenecek bekleyen satışın tutarı.
        /// </summary>
        public static StockRequest Build(ServiceTestKind kind, decimal amount, IList<int> departments, decimal pendingTotal = 0m)
        {
            // A null or empty list falls back to department 1. Dept(n) cycles through the list, so
            // with [3,5] Dept(2) is 3.
            if (departments == null || departments.Count == 0) departments = new[] { 1 };
            int Dept(int n) => departments[n % departments.Count];
            // Amounts below MinAmount are raised to 1.00, then rounded to 2 decimals.
            amount = Math.Round(Math.Max(MinAmount, amount), 2);
            switch (kind)
            {
                case ServiceTestKind.Cash:
                    return Sale(new[] { Product("SERVIS TEST NAKIT", 1m, amount, 0, Dept(0)) }, amount, 0m);
                case ServiceTestKind.MultiProduct:
                    // Unit prices are chosen so the line totals add up. For 10.00: a1 = 1.50 (×2 =
                    // 3.00), a2 = 4.00 (×0.5 = 2.00), and a3 = 10 − 3.00 − 2.00 = 5.00.
                    decimal a1 = Math.Round(amount * 0.15m, 2), a2 = Math.Round(amount * 0.20m, 2) * 2, a3 = amount - a1 * 2 - a2 / 2;
                    return Sale(new[]
                    {
                        Product("SERVIS TEST URUN 1", 2m, a1, 0, Dept(0)),
                        Product("SERVIS TEST TARTILI", 0.5m, a2, 1, Dept(1)),
                        Product("SERVIS TEST URUN 3", 1m, a3, 0, Dept(2))
                    }, amount, 0m);
                case ServiceTestKind.CreditCard:
                case ServiceTestKind.CardCancelToCash:
                    // The second line takes the remainder, so the sum stays exact when halving
                    // rounds: 10.01 gives 5.00 and 5.01, because Math.Round takes 5.005 to even.
                    // Both card scenarios build the same request, with SaleType 2.
                    decimal b = Math.Round(amount / 2, 2);
                    return Sale(new[] { Product("SERVIS TEST KART 1", 1m, b, 0, Dept(0)), Product("SERVIS TEST KART 2", 1m, amount - b, 0, Dept(1)) }, 0m, amount, 2);
                case ServiceTestKind.SplitPayment:
                    // Items and payments are split separately, each with the second half taken as
                    // a remainder, so cash plus credit equals amount; SaleType is 3.
                    decimal c = Math.Round(amount / 2, 2), cash = Math.Round(amount / 2, 2);
                    return Sale(new[] { Product("SERVIS TEST PARCALI 1", 1m, c, 0, Dept(0)), Product("SERVIS TEST PARCALI 2", 1m, amount - c, 0, Dept(1)) }, cash, amount - cash, 3);
                case ServiceTestKind.OpenSale:
                    decimal d1 = Math.Round(amount / 2, 2);
                    var open = Sale(new[] { Product("SERVIS TEST ACIK 1", 1m, d1, 0, Dept(0)), Product("SERVIS TEST ACIK 2", 1m, amount - d1, 0, Dept(1)) }, amount, 0m);
                    // This is the same request as a cash sale, with only Islem changed to OPEN.
                    open.Islem = "OPEN";
                    return open;
                case ServiceTestKind.PayPendingCash:
                    // The pending-payment scenarios pay pendingTotal in full and use neither
                    // amount nor departments.
                    return Payment(pendingTotal, 0m);
                case ServiceTestKind.PayPendingCard:
                    return Payment(0m, pendingTotal);
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// The sum of the two payment fields, parsed back from their string form.
        /// </summary>
        public static decimal Total(StockRequest r) => NumberUtil.Parse(r.CashPrice) + NumberUtil.Parse(r.CreditPrice);

        /// <summary>
        /// SaleType defaults to 1. RefNo carries a timestamp to the second, so two requests built
        /// in the same second share it.
        /// </summary>
        private static StockRequest Sale(StockProduct[] products, decimal cash, decimal credit, int saleType = 1) => new StockRequest
        {
            Islem = "NEW", Products = products.ToList(), FisheType = 0, VKN = "", Serial = "", SaleType = saleType,
            TotalPrice = NumberUtil.ToTurkish(cash + credit), CashPrice = NumberUtil.ToTurkish(cash),
            CreditPrice = NumberUtil.ToTurkish(credit), Discount = "0,00", RefNo = "SERVIS-" + DateTime.Now.ToString("yyyyMMddHHmmss")
        };

        /// <summary>Sipariş açılışı test isteği: kalemlerin toplamı verilen tutardır.</summary>
        public static StockRequest Order(decimal amount, IList<int> departments, string orderName)
        {
            // Dept is declared before the fallback, but it captures departments as a variable, so
            // calls made after the reassignment see the fallback list.
            int Dept(int g) => departments[g % departments.Count];
            if (departments == null || departments.Count == 0) departments = new[] { 1 };
            amount = Math.Round(Math.Max(MinAmount, amount), 2);
            // For 10.00: b = 2.00 and c = 3.00, so the main dish is 10 − 4.00 − 3.00 = 3.00. With
            // the drink's quantity of 2, the lines total 10.00.
            decimal b = Math.Round(amount * 0.20m, 2), c = Math.Round(amount * 0.30m, 2);
            var r = Sale(new[]
            {
                Product("SERVIS TEST ANA YEMEK", 1m, amount - b * 2 - c, 0, Dept(0)),
                Product("SERVIS TEST ICECEK", 2m, b, 0, Dept(1)),
                Product("SERVIS TEST TATLI", 1m, c, 0, Dept(2))
            }, 0m, 0m);
            r.Islem = "ORDER";
            r.OrderId = "T" + DateTime.Now.ToString("MMddHHmmssfff");
            r.OrderName = orderName;
            r.TotalPrice = NumberUtil.ToTurkish(amount);
            // Orders carry only TotalPrice; both payment fields are cleared after Sale set them to
            // 0,00.
            r.CashPrice = r.CreditPrice = null;
            return r;
        }

        /// <summary>
        /// Only the order id and payment type are set; card selects SaleType 2, otherwise 1.
        /// </summary>
        public static StockRequest OrderPayment(string orderId, bool card) => new StockRequest { Islem = "ORDERPAY", OrderId = orderId, SaleType = card ? 2 : 1 };

        /// <summary>
        /// SaleType is 2 whenever there is any credit part, otherwise 1. No products or RefNo are
        /// set.
        /// </summary>
        public static StockRequest Payment(decimal cash, decimal credit) => new StockRequest
        {
            Islem = "PAYMENT", FisheType = 0, VKN = "", Serial = "", SaleType = credit > 0 ? 2 : 1,
            TotalPrice = NumberUtil.ToTurkish(cash + credit), CashPrice = NumberUtil.ToTurkish(cash),
            CreditPrice = NumberUtil.ToTurkish(credit), Discount = "0,00"
        };

        private static StockProduct Product(string name, decimal qty, decimal price, int type, int dept) => new StockProduct
        {
            ProductName = name, ProductCount = qty.ToString("0.000", CultureInfo.GetCultureInfo("tr-TR")),
            ProductPrice = NumberUtil.ToTurkish(price), ProductType = type, ProductKdv = dept, Indirim = "0"
        };
    }
}
