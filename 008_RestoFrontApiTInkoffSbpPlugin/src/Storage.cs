/*
 * Keeps the plugin's payment records in one in-memory list. The static constructor loads the list
 * once from data.json in the plugin data directory, and Save writes the whole list back. Add,
 * remove and lookup methods work on the list directly, and only Save takes the lock. Changes
 * survive a restart only if Save is called after them. Lookups by order return the last matching
 * record, so a newer record for an order shadows older ones.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public static class Storage
    {
        static object lock_obj;
        static List<TinkoffData> data { get; set; }
        /// <summary>
        /// A missing file gives an empty list, and so does a file holding JSON null. Malformed JSON
        /// throws from the type initializer, so the first use of Storage fails.
        /// </summary>
        static Storage()
        {
            lock_obj = new object();
            string file = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            if (!File.Exists(file)) {
                data = new List<TinkoffData>();
                return;
            }
            string jsonString = File.ReadAllText(file);
            data = JsonConvert.DeserializeObject<List<TinkoffData>>(jsonString);
            if (data == null)
            {
                data = new List<TinkoffData>();
            }
        }
        public static void AddData(TinkoffData item)
        {
            data.Add(item);
        }
        /// <summary>
        /// Removes every record of the order, whatever its status. The file keeps them until the
        /// next Save.
        /// </summary>
        public static void RemoveData(Guid OrderId)
        {
            data.RemoveAll(a => a.orderId == OrderId);
        }
        public static void Save()
        {
            lock (lock_obj)
            {
                // Overwrites the file with the full current list.
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json"), JsonConvert.SerializeObject(data));
            }
        }
        internal static TinkoffData GetData(Guid OrderId, OrderStatusEnum state)
        {
            // With several records for the order, the one added most recently wins; returns null
            // when none match.
            return data.LastOrDefault(a => a.orderId == OrderId && a.status == state);
        }
        internal static TinkoffData GetData(Guid OrderId)
        {
            return data.LastOrDefault(a => a.orderId == OrderId);
        }
        internal static List<TinkoffData> GetData(bool processed)
        {
            // Records whose processed is still null fall into neither the true result nor the
            // false one.
            return data.Where(a => a.processed.HasValue && a.processed.Value == processed).ToList();
        }
        internal static List<TinkoffData> GetData(OrderStatusEnum status)
        {
            return data.Where(a => a.status == status).ToList();
        }
        /// <summary>
        /// Clears memory only; the file keeps its old contents until the next Save.
        /// </summary>
        internal static void RemoveAllData()
        {
            data = new List<TinkoffData>();
        }
    }
    public enum OrderStatusEnum
    {
        NEW,
        PAID,
        CANCELED
    }
    /// <summary>
    /// One payment attempt for an order: the QR response, the sum, the status, the last state
    /// polled and flags. Pay sets printed so that it does not print the same slip twice.
    /// </summary>
    public class TinkoffData
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }
        public bool? processed { get; set; }
        public GetQrResponse response { get; set; }
        public decimal sum { get; set; }
        public StateResponse state { get; set; }
        public bool fastfood { get; set; }
        public bool printed { get; set; }
        public bool prepayment { get; set; }
    }
}
