using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Resto.Front.Api.WebMoneyPlugin
{
    /// <summary>
    /// One invoice issued at the payment service for an order. An order may have several entries.
    /// Lookups take the most recent one.
    /// </summary>
    public class WebmoneyData
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }
        public string type { get; set; }
        public decimal sum { get; set; }
        public string number { get; set; }
        public string qr { get; set; }
    }
    public static class Storage
    {
        static List<WebmoneyData> data { get; set; }

        /// <summary>
        /// Loads persisted invoices from data.json in the plugin's storage directory. If the file
        /// is missing, it starts empty.
        /// </summary>
        static Storage()
        {
            var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            if (!File.Exists(filePath))
            {
                data = new List<WebmoneyData>();
                return;
            }
            data = JsonConvert.DeserializeObject<List<WebmoneyData>>(File.ReadAllText(filePath));
        }

        public static void AddData(WebmoneyData item)
        {
            data.Add(item);
        }

        /// <summary>
        /// Tries to cancel every New invoice of the order. If cancelling fails, it refunds instead.
        /// Entry statuses are not changed here, and nothing is saved.
        /// </summary>
        public static void RejectData(Guid OrderId)
        {
            foreach (var d in data.Where(a => a.orderId == OrderId && a.status == OrderStatusEnum.New))
            {
                if (!WebMoney.RejectPayment(OrderId, d.number))
                {
                    try
                    {
                        WebMoney.ReturnPayment(OrderId, d.sum, d.number);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the whole file on each call. Changes made without Save are lost on restart.
        /// </summary>
        public static void Save()
        {
            var filedata = JsonConvert.SerializeObject(data);
            var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            File.WriteAllText(filePath, filedata);
        }

        /// <summary>
        /// Returns the latest entry with that status, or null.
        /// </summary>
        internal static WebmoneyData GetData(Guid OrderId, OrderStatusEnum status)
        {
            return data.LastOrDefault(a => a.orderId == OrderId && a.status == status);
        }

        internal static WebmoneyData GetData(Guid OrderId)
        {
            return data.LastOrDefault(a => a.orderId == OrderId);
        }


        internal static List<WebmoneyData> GetData(OrderStatusEnum status)
        {
            return data.Where(a => a.status == status).ToList();
        }

        internal static void RemoveAllData()
        {
            data = new List<WebmoneyData>();
        }

        /// <summary>
        /// Unlike the other mutators, this one saves immediately.
        /// </summary>
        internal static void RemoveData(Guid OrderId)
        {
            data.RemoveAll(a => a.orderId == OrderId);
            Save();
        }

        /// <summary>
        /// Changes only the latest entry with that number. An unknown number is ignored.
        /// </summary>
        internal static void SetState(string number, OrderStatusEnum status)
        {
            if (data.LastOrDefault(a => a.number == number) != null)
            {
                data.LastOrDefault(a => a.number == number).status = status;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. Callers that change entries while iterating must take
        /// a copy first, as the timer does with ToList.
        /// </summary>
        internal static List<WebmoneyData> GetAllData()
        {
            return data;
        }
    }
}
