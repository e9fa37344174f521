/*
 * Keeps payment records in memory as a list, loaded once from data.json in the plugin's data
 * directory. The whole list is written back only when Save is called. A missing file, or one that
 * deserializes to null, gives an empty list. Lookups by order id return the last match, so a
 * record added later for the same order wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

namespace Resto.Front.Api.SberbankQrPlugin
{
    public static class Storage
    {
        /// <summary>
        /// Only Save takes this lock; adds, removals and lookups run without it.
        /// </summary>
        static object lock_obj;
        static List<SberbankData> data { get; set; }

        static Storage()
        {
            lock_obj = new object();
            var file = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            if (!File.Exists(file))
                data = new List<SberbankData>();
            else
            {
                data = JsonConvert.DeserializeObject<List<SberbankData>>(File.ReadAllText(file));
                if (data == null)
                    data = new List<SberbankData>();
            }
        }


        public static void AddData(SberbankData item)
        {

            data.Add(item);
        }
        public static void RemoveData(Guid OrderId)
        {
            // Removes every record for the order, not just the latest one.
            data.RemoveAll(a => a.orderId == OrderId);
        }

        public static void Save()
        {
            lock (lock_obj)
            {

                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json"), JsonConvert.SerializeObject(data));
            }
        }

        internal static SberbankData GetData(Guid OrderId, OrderStatusEnum state)
        {
            return data.LastOrDefault(a => a.orderId == OrderId && a.status == state);
        }
        internal static SberbankData GetData(Guid OrderId)
        {
            return data.LastOrDefault(a => a.orderId == OrderId);
        }

        internal static List<SberbankData> GetData(bool processed)
        {
            // Records whose processed is null match neither true nor false.
            return data.Where(a => a.processed != null && a.processed.Value == processed).ToList();
        }
        internal static List<SberbankData> GetData(OrderStatusEnum status)
        {
            return data.Where(a => a.status == status).ToList();
        }

        internal static void RemoveAllData()
        {
            // This clears memory only; data.json keeps the old records until the next Save.
            data = new List<SberbankData>();
        }

    }
}
