/*
 * Tests the ServiceTests request builders and StockResponse serialization. Build is checked for
 * each sale kind: its Islem and SaleType, the cash and credit fields, and that the item lines and
 * Total add up to the requested amount. Order and OrderPayment are checked the same way, and so is
 * CheckPassword with wrong or empty input. ToPipeJson is checked for field names, two-decimal
 * numbers, how the Code field is chosen and which fields are left out.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TorraLia.HuginS1.Integration;
using Xunit;

namespace TorraLia.HuginS1.Tests
{
    public class IntegrationTests
    {
        /// <summary>
        /// Department IDs passed to the builders. Every product must be booked to one of them.
        /// </summary>
        private static readonly int[] Departments = { 4, 5 };

        /// <summary>
        /// Recomputes the total from the item lines by parsing count and price from their
        /// Turkish-format strings, without relying on TotalPrice.
        /// </summary>
        private static decimal ItemsTotal(StockRequest r) =>
            r.Products.Sum(p => NumberUtil.Parse(p.ProductCount) * NumberUtil.Parse(p.ProductPrice));

        [Fact]
        public void Build_SaleKinds_ItemsAndPaymentsAddUpToAmount()
        {
            // Each entry gives the kind, SaleType, expected cash and expected credit. SaleType is
            // 1 for cash, 2 for card and 3 for split. A split of 99.99 becomes 50.00 cash plus
            // 49.99 card.
            var expected = new[]
            {
                (ServiceTestKind.Cash, 1, 99.99m, 0m),
                (ServiceTestKind.MultiProduct, 1, 99.99m, 0m),
                (ServiceTestKind.CreditCard, 2, 0m, 99.99m),
                (ServiceTestKind.CardCancelToCash, 2, 0m, 99.99m),
                (ServiceTestKind.SplitPayment, 3, 50.00m, 49.99m),
                (ServiceTestKind.OpenSale, 1, 99.99m, 0m)
            };
            foreach (var (kind, saleType, cash, credit) in expected)
            {
                var r = ServiceTests.Build(kind, 99.99m, Departments);
                // Only OpenSale uses OPEN. All other sale kinds send NEW.
                Assert.Equal(kind == ServiceTestKind.OpenSale ? "OPEN" : "NEW", r.Islem);
                Assert.Equal(saleType, r.SaleType);
                Assert.Equal(NumberUtil.ToTurkish(cash), r.CashPrice);
                Assert.Equal(NumberUtil.ToTurkish(credit), r.CreditPrice);
                Assert.Equal("99,99", r.TotalPrice);
                Assert.Equal(99.99m, ServiceTests.Total(r));
                Assert.Equal(99.99m, ItemsTotal(r));
                Assert.All(r.Products, p => Assert.Contains(p.ProductKdv, Departments));
            }

            var multi = ServiceTests.Build(ServiceTestKind.MultiProduct, 10m, Departments);
            // MultiProduct cycles through the departments in order, giving 4, 5, 4.
            Assert.Equal(new[] { 4, 5, 4 }, multi.Products.Select(p => p.ProductKdv));
            // The second item has a count of half a unit, written with three decimals.
            Assert.Equal("0,500", multi.Products[1].ProductCount);

            // An amount of 0.10 is raised to MinAmount. With no departments given, the item goes
            // to department 1.
            var smallest = ServiceTests.Build(ServiceTestKind.Cash, 0.10m, null);
            Assert.Equal(ServiceTests.MinAmount, ServiceTests.Total(smallest));
            Assert.Equal(1, smallest.Products[0].ProductKdv);
            // A kind value with no matching case throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ServiceTests.Build((ServiceTestKind)99, 10m, Departments));
        }

        [Fact]
        public void Build_PendingPayments()
        {
            // Pending payments take the pending amount, 42.5, and not the 5 passed as the amount.
            // They carry no product lines.
            var cash = ServiceTests.Build(ServiceTestKind.PayPendingCash, 5m, Departments, 42.5m);
            Assert.Equal("PAYMENT", cash.Islem);
            Assert.Equal(1, cash.SaleType);
            Assert.Equal("42,50", cash.CashPrice);
            Assert.Null(cash.Products);
            var card = ServiceTests.Build(ServiceTestKind.PayPendingCard, 5m, Departments, 42.5m);
            Assert.Equal(2, card.SaleType);
            Assert.Equal("42,50", card.CreditPrice);
            Assert.Equal(42.5m, ServiceTests.Total(card));
        }

        [Fact]
        public void Order_ItemsAddUpToAmount_OrderPayment()
        {
            // An order has no cash or credit price, only items that add up to the total, and its
            // generated ID starts with T.
            var order = ServiceTests.Order(87.35m, Departments, "Masa 9");
            Assert.Equal("ORDER", order.Islem);
            Assert.Equal("Masa 9", order.OrderName);
            Assert.StartsWith("T", order.OrderId);
            Assert.Equal("87,35", order.TotalPrice);
            Assert.Null(order.CashPrice);
            Assert.Null(order.CreditPrice);
            Assert.Equal(87.35m, ItemsTotal(order));

            // ORDERPAY uses SaleType 2 for a card and 1 for cash.
            var pay = ServiceTests.OrderPayment("T1", card: true);
            Assert.Equal("ORDERPAY", pay.Islem);
            Assert.Equal("T1", pay.OrderId);
            Assert.Equal(2, pay.SaleType);
            Assert.Equal(1, ServiceTests.OrderPayment("T1", card: false).SaleType);
        }

        [Fact]
        public void CheckPassword_RefusesWrongAndEmpty()
        {
            // Wrong, empty and null passwords are all refused.
            Assert.False(ServiceTests.CheckPassword("yanlis-parola"));
            Assert.False(ServiceTests.CheckPassword(""));
            Assert.False(ServiceTests.CheckPassword(null));
        }

        [Fact]
        public void StockResponse_ToPipeJson_AndFail()
        {
            // OrderInfo also has a Code of "9", but the output Code is "1", so the status code
            // wins over the merged OrderInfo fields.
            string json = new StockResponse
            {
                Status = StockResponse.Success, Message = "Tamam", ToplamTutar = 12.345m, Odenen = 10m, KalanOdeme = 2.345m,
                InvoiceId = "F1", OrderId = "A1", OrderInfo = new JObject { ["Code"] = "9", ["Masa"] = "4" }, Orders = new JArray("A1")
            }.ToPipeJson();
            // Checked on the raw text, because the number must be written with two decimals, as
            // 10.00.
            Assert.Contains("\"Odenen\":10.00,", json);
            var ok = JObject.Parse(json);
            Assert.Equal("1", (string)ok["Code"]);
            Assert.Equal("Tamam", (string)ok["Message"]);
            // 12.345 is written as 12.35.
            Assert.Equal(12.35m, (decimal)ok["ToplamTutar"]);
            Assert.Equal("F1", (string)ok["FaturaNo"]);
            // OrderStatus is written as an empty string when it is not set.
            Assert.Equal("", (string)ok["OrderStatus"]);
            // OrderInfo fields such as Masa appear at the top level of the output.
            Assert.Equal("4", (string)ok["Masa"]);
            Assert.Equal("A1", (string)ok["Orders"][0]);

            // PaymentIncomplete turns Code into "0" even when the status is Success. A null
            // Message is written as "", and null FaturaNo and OrderId are left out.
            var incomplete = JObject.Parse(new StockResponse { Status = StockResponse.Success, PaymentIncomplete = true }.ToPipeJson());
            Assert.Equal("0", (string)incomplete["Code"]);
            Assert.Equal("", (string)incomplete["Message"]);
            Assert.Null(incomplete["FaturaNo"]);
            Assert.Null(incomplete["OrderId"]);

            var fail = StockResponse.Fail("NEW", "Cihaz meşgul", "ERR_BUSY");
            Assert.Equal(StockResponse.Error, fail.Status);
            Assert.Equal("NEW", fail.Islem);
            Assert.Equal("ERR_BUSY", fail.ErrorCode);
            // A failed response is written with Code "0".
            Assert.Equal("0", (string)JObject.Parse(fail.ToPipeJson())["Code"]);
        }
    }
}
