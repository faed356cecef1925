/*
 * Keeps courier-POS orders in orders.json in the data directory. Every call reads the whole list
 * from disk, and every change rewrites the whole list. All public members that touch the file take
 * the one static lock, so each read-modify-write finishes before another call in this process
 * starts. VisibleToDevice decides which orders a device serial number may see, and ClaimForDevice
 * assigns an order to one device. MarkPaid records the payment through Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorraLia.HuginS1.CloudLink
{
    /// <summary>
    /// Order lifecycle as stored in the file. VisibleToDevice shows only New orders to devices.
    /// </summary>
    public enum OrderState
    {
        /// <summary>
        /// Unpaid. A device may open it if no device holds it yet, or if that device already holds
        /// it.
        /// </summary>
        New,
        /// <summary>
        /// Set by MarkPaid. VisibleToDevice hides orders in this state from every device.
        /// </summary>
        Paid
    }

    /// <summary>Kurye POS cihazlarında ödenecek sipariş.</summary>
    public class RestaurantOrder
    {
        public string OrderId { get; set; }
        public string OrderName { get; set; }
        public decimal NetTotal { get; set; }
        public DateTime CreatedAt { get; set; }
        public OrderState State { get; set; }
        /// <summary>
        /// Not set in this class. Kept in the file with the rest of the order.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>Siparişi açan (sahiplenen) cihaz ve zamanı.</summary>
        public DateTime? DeviceFetchedAt { get; set; }
        /// <summary>
        /// Compared with the caller's serial number only while DeviceFetchedAt is set. An order
        /// with a null DeviceFetchedAt counts as unclaimed whatever this holds.
        /// </summary>
        public string DeviceSerialNo { get; set; }

        /// <summary>Hugin belgesi: saleType, items, totals, invoiceId, customer.</summary>
        public JObject DocumentBody { get; set; }

        /// <summary>
        /// Written together with the other payment fields by MarkPaid.
        /// </summary>
        public string ReceiptId { get; set; }
        public decimal PaidTotal { get; set; }
        public string PaidBy { get; set; }
        public string PaidSerialNo { get; set; }
        /// <summary>
        /// Stored exactly as passed to MarkPaid and serialized back into orders.json.
        /// </summary>
        public JArray Payments { get; set; }
        public DateTime? PaidAt { get; set; }
    }

    /// <summary>
    /// Siparişler veri klasöründeki orders.json dosyasında tutulur; her çağrı dosyayı okur,
    /// her değişiklik geri yazar. Tek kilit çağrıları sıraya koyar.
    /// </summary>
    public static class OrderStore
    {
        /// <summary>
        /// The one lock shared by every public member that touches the file. C# locks are
        /// reentrant, so a nested call from the same thread does not block.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Evaluated on every access, so it follows whatever AppSettings.DataDirectory returns at
        /// that moment.
        /// </summary>
        public static string OrdersFile => Path.Combine(AppSettings.DataDirectory, "orders.json");

        public static List<RestaurantOrder> All()
        {
            // Returns objects freshly deserialized from disk. Editing them changes nothing in the
            // file unless the edit goes through Update.
            lock (Sync) return Read();
        }

        public static RestaurantOrder Get(string orderId)
        {
            // Uses ordinal equality on OrderId, and the first match wins when IDs repeat. Gives
            // null if the file or the order is missing.
            lock (Sync) return Read().FirstOrDefault(o => o.OrderId == orderId);
        }

        /// <summary>Yeni ve başka bir cihazca sahiplenilmemiş sipariş cihazda görünür.</summary>
        public static bool VisibleToDevice(RestaurantOrder order, string serialNo) =>
            order.State == OrderState.New && (order.DeviceFetchedAt == null || order.DeviceSerialNo == serialNo);

        /// <summary>
        /// Returns null when the order is missing or not visible to this serial number. Example:
        /// for an unclaimed order, SN1 claims it; a second claim by SN1 succeeds again with a new
        /// timestamp; a claim by SN2 then returns null.
        /// </summary>
        public static RestaurantOrder ClaimForDevice(string orderId, string serialNo)
        {
            lock (Sync)
            {
                var orders = Read();
                var order = orders.FirstOrDefault(o => o.OrderId == orderId);
                if (order == null || !VisibleToDevice(order, serialNo)) return null;
                // Refreshed even when the same device claims again, so it records the latest open.
                order.DeviceFetchedAt = DateTime.Now;
                order.DeviceSerialNo = serialNo;
                // Saved before the lock is released, so the next claim by another device reads
                // this owner.
                Write(orders);
                return order;
            }
        }

        /// <summary>
        /// Does nothing when the ID is missing. The change runs under the lock on the freshly read
        /// list. Any OrderStore write made from inside the change would be overwritten when this
        /// Write saves the outer list.
        /// </summary>
        public static void Update(string orderId, Action<RestaurantOrder> change)
        {
            lock (Sync)
            {
                var orders = Read();
                var order = orders.FirstOrDefault(o => o.OrderId == orderId);
                if (order == null) return;
                change(order);
                Write(orders);
            }
        }

        /// <summary>
        /// Does not check the current state. A Paid order is overwritten with the new payment data,
        /// and DeviceFetchedAt and DeviceSerialNo are left as they were.
        /// </summary>
        public static void MarkPaid(string orderId, string receiptId, decimal total, string paidBy, string serialNo, JArray payments) =>
            Update(orderId, o =>
            {
                o.State = OrderState.Paid;
                o.ReceiptId = receiptId;
                o.PaidTotal = total;
                o.PaidBy = paidBy;
                o.PaidSerialNo = serialNo;
                o.Payments = payments;
                o.PaidAt = DateTime.Now;
            });

        private static List<RestaurantOrder> Read()
        {
            // A missing file counts as an empty store, not as an error.
            if (!File.Exists(OrdersFile)) return new List<RestaurantOrder>();
            string json = File.ReadAllText(OrdersFile, Encoding.UTF8);
            // A file holding JSON null also gives an empty list rather than null.
            return JsonConvert.DeserializeObject<List<RestaurantOrder>>(json) ?? new List<RestaurantOrder>();
        }

        private static void Write(List<RestaurantOrder> orders)
        {
            // The data directory may not exist yet on the first write.
            Directory.CreateDirectory(AppSettings.DataDirectory);
            string tempFile = OrdersFile + ".tmp";
            // The full list goes to a .tmp file first, so a failure while serializing or writing
            // leaves the previous orders.json in place.
            File.WriteAllText(tempFile, JsonConvert.SerializeObject(orders, Formatting.Indented), Encoding.UTF8);
            // File.Move with two arguments throws if the target exists, so the old file is deleted
            // first.
            if (File.Exists(OrdersFile)) File.Delete(OrdersFile);
            File.Move(tempFile, OrdersFile);
        }
    }
}
