using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Services;

namespace Enterprise.Tests.Tinkoff
{
    /// <summary>What 008's jobs leave behind in the test host: the bank's payments and the plug-in's data.json.</summary>
    public static class TinkoffTestData
    {
        public const string Section = "Resto.Front.Api.TinkoffSBPPlugin.Properties.Settings";

        public static TinkoffBank Bank => Host.Services.Get<TinkoffBank>();

        public static IPaymentProcessor Processor => Host.Operations.PaymentProcessors["TinkoffSbp"];

        public static List<TinkoffBank.Payment> Payments(Order order)
        {
            lock (Bank.Payments) return Bank.Payments.Where(p => p.OrderId == order.Id.ToString()).ToList();
        }

        /// <summary>The plug-in's stored records of the order, as last saved (status 0 NEW, 1 PAID, 2 CANCELED).</summary>
        public static List<JToken> Records(Order order) =>
            TestHost.ReadRecords(Path.Combine(Host.DataFolder, "Resto.Front.Api.TinkoffSBPPlugin", "data.json"))
                .Where(r => (string)r["orderId"] == order.Id.ToString()).ToList();
    }
}
