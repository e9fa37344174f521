/*
 * Keeps SberbankData records in a static in-memory list, loaded once from data.json in the
 * plugin's data storage directory. Save writes the whole list back to that file. Lookups return
 * the last matching record, split by isSberPayQR into SBP and SberPay records, and can also filter
 * by status. Changes to the list or to records reach disk only when Save is called, and only Save
 * takes the lock.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public static class Storage
    {
        private static List<SberbankData> data { get; set; }

        private static object lock_obj = new object();

        /// <summary>
        /// A missing file or a JSON "null" gives an empty list. Malformed JSON throws here, and the
        /// type then fails to initialize for every later call.
        /// </summary>
        static Storage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            if (!File.Exists(path))
            {
                data = new List<SberbankData>();
            }
            else
            {
                data = JsonConvert.DeserializeObject<List<SberbankData>>(File.ReadAllText(path));
                if (data == null)
                {
                    data = new List<SberbankData>();
                }
            }
        }

        public static void AddData(SberbankData item)
        {
            // Duplicates are not checked. Because lookups use LastOrDefault, the most recently
            // added record for an order wins.
            data.Add(item);
        }

        public static void RemoveData(Guid OrderId)
        {
            // Removes every record for the order, both SBP and SberPay ones.
            data.RemoveAll(a => a.orderId == OrderId);
        }

        public static void Save()
        {
            lock (lock_obj)
            {
                var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
                // Overwrites the whole file with the current list each time, so the file always
                // mirrors memory at the moment of the call.
                File.WriteAllText(path, JsonConvert.SerializeObject(data));
            }
        }

        internal static SberbankData GetSbpData(Guid OrderId, OrderStatusEnum state)
        {
            return data.LastOrDefault(a => a.orderId == OrderId && a.status == state && !a.isSberPayQR);
        }

        internal static SberbankData GetQrData(Guid OrderId, OrderStatusEnum state)
        {
            return data.LastOrDefault(a => a.orderId == OrderId && a.status == state && a.isSberPayQR);
        }

        internal static SberbankData GetSbpData(Guid OrderId)
        {
            return data.LastOrDefault(a => a.orderId == OrderId && !a.isSberPayQR);
        }

        internal static SberbankData GetQrData(Guid OrderId)
        {
            return data.LastOrDefault(a => a.orderId == OrderId && a.isSberPayQR);
        }

        internal static List<SberbankData> GetData(bool processed)
        {
            // Records whose processed is null match neither true nor false.
            return data.Where(a => a.processed.HasValue && a.processed.Value == processed).ToList();
        }

        internal static List<SberbankData> GetData(OrderStatusEnum status)
        {
            return data.Where(a => a.status == status).ToList();
        }

        internal static void RemoveAllData()
        {
            // Only the in-memory list is replaced; the file keeps the old records until the next
            // Save.
            data = new List<SberbankData>();
        }
    }
}
