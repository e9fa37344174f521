/*
 * Assembles the receipt payload that BillivHttpClient.Send posts to get_qrcode. CreateTicket looks
 * up the order by id and lets the item, payment and price helpers convert it. It then adds
 * merchant details from the host restaurant and settings, plus header and footer messages.
 * Everything goes to the private constructor, so tickets are only built through CreateTicket.
 */
using Newtonsoft.Json;
using Resto.Front.Api.BillivIntegrationPlugin.Extensions;
using Resto.Front.Api.BillivIntegrationPlugin.Helpers;
using Resto.Front.Api.BillivIntegrationPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;


namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    [DebuggerDisplay("Number {Number}: FinishedAt {FinishedAt}: Currency {Currency} ")]
    sealed class Ticket
    {
        [JsonProperty("number")]
        public string Number { get; private set; }

        [JsonProperty("finished_at")]
        public int FinishedAt { get; private set; }

        [JsonProperty("currency")]
        public string Currency { get; private set; }

        /// <summary>
        /// Same fields as the registered Merchant minus its id, which travels instead as the
        /// merchant_id query parameter.
        /// </summary>
        [JsonProperty("merchant_info")]
        public MerchantInfo MerchantInfo { get; private set; }

        [JsonProperty("messages")]
        public Messages Messages { get; private set; }

        [JsonProperty("items")]
        public List<Item> Items { get; private set; }

        [JsonProperty("payments")]
        public List<Payment> Payments { get; private set; }

        [JsonProperty("price")]
        public Price Price { get; private set; }

        private Ticket(string number, int finishedAt, string currency, MerchantInfo merchantInfo, Messages messages,
            List<Item> items, List<Payment> payments, Price price)
        {
            Number = number;
            FinishedAt = finishedAt;
            Currency = currency;
            MerchantInfo = merchantInfo;
            Messages = messages;
            Items = items;
            Payments = payments;
            Price = price;
        }

        /// <summary>
        /// billNumber and dateTime are taken as given rather than read from the order; the order is
        /// used only for items, payments and prices.
        /// </summary>
        internal static Ticket CreateTicket(Guid orderId, int billNumber, DateTime dateTime)
        {

            // The same order object feeds all three helpers.
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            var items = PluginItemHelper.GetOrderItems(order).ToList();
            var payments = PluginPaymentHelper.GetPayments(order).ToList();
            var prices = PluginPriceHelper.GetPrice(order);

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            // Built from the same sources as MerchantRegistrationDataBuilder: restaurant name,
            // address and tax id, with unset logo, siret and ape settings sent as empty strings.
            var merchantInfo =
                new MerchantInfo(restaurant.CompanyName, restaurant.LegalAddress, Settings.Default.MerchantLogoImgPathURLInfo ?? "",
                Settings.Default.MerchantSiretInfo ?? "", Settings.Default.MerchantApeInfo ?? "", restaurant.TaxId);
            var messages = new Messages(Settings.Default.HeaderMessage, Settings.Default.FooterMessage);
            // The bill number is sent as text, e.g. 42 becomes "42".
            // FinishedAt is the given dateTime converted by TimeToUnix. Currency comes from
            // settings, which default to "USD".
            return new Ticket(billNumber.ToString(), dateTime.TimeToUnix(), Settings.Default.CurrencyCode,
                              merchantInfo, messages, items, payments, prices);
        }
    }
}
