/*
 * Checks how 004 turns an order into a ticket: item and modifier lines, payments and the tax
 * breakdown, all in cents. It also checks the Unix-time, answer-link and server-address helpers.
 * Each test builds a fresh order from SampleOrder, so no test sees another's changes.
 */
using System;
using System.Linq;
using System.Reflection;
using FrontHost;
using Resto.Front.Api.BillivIntegrationPlugin;
using Resto.Front.Api.BillivIntegrationPlugin.Extensions;
using Resto.Front.Api.BillivIntegrationPlugin.Helpers;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Enterprise.Tests.Billiv
{
    /// <summary>The rules 004's ticket rests on: items, payments and price from an order, times, links, the server address.</summary>
    public class BillivRuleTests
    {
        /// <summary>
        /// Holds the cases the conversions must handle: a price with a third decimal, a modifier, a
        /// fractional amount, a line marked deleted and a line with no tax percent set.
        /// </summary>
        private static Order SampleOrder()
        {
            var order = new Order { Number = 7 };
            order.ProductItems.Add(new ProductItem { Product = new Product { Name = "Pizza" }, Price = 10.005m, Amount = 2, TaxPercent = 10 });
            order.ProductItems[0].Modifiers.Add(new ModifierItem { Product = new Product { Name = "Cheese" }, Price = 0.5m, Amount = 2, TaxPercent = 10 });
            order.ProductItems.Add(new ProductItem { Product = new Product { Name = "Water" }, Price = 2, Amount = 1.4m });
            // Marked deleted, so it must appear in no item list and in no sum below.
            order.ProductItems.Add(new ProductItem { Product = new Product { Name = "Cancelled" }, Price = 5, Amount = 1, Deleted = true });
            order.PaymentItems.Add(new PaymentItem { Type = new PaymentType { Name = "Cash" }, Sum = 20 });
            order.PaymentItems.Add(new PaymentItem { Type = new PaymentType { Name = "Card" }, Sum = 3.81m });
            return order;
        }

        [Fact]
        public void TicketItemsAreTheLiveProductsWithModifiersInCentsAWeighedOneAsOneUnitAtItsLinePrice()
        {
            var items = PluginItemHelper.GetOrderItems(SampleOrder()).ToList();

            Assert.Equal(new[] { "Pizza", "Water" }, items.Select(i => i.Label));
            // 10.005 becomes 1001 cents, and Water's 1.4 × 2 = 2.80 becomes one unit at 280.
            Assert.Equal(new[] { 1001, 280 }, items.Select(i => i.UnitPrice));
            Assert.Equal(new[] { 2, 1 }, items.Select(i => i.Quantity));
            // Water set no tax percent, so its rate comes out null rather than a number.
            Assert.Equal(new float?[] { 10, null }, items.Select(i => i.TaxPercentage));
            var cheese = items[0].Modifiers.Single();
            Assert.Equal(("Cheese", 2, 50), (cheese.Label, cheese.Quantity, cheese.UnitPrice));
        }

        [Fact]
        public void TicketPaymentsAreThePaymentItemsInCents()
        {
            var payments = PluginPaymentHelper.GetPayments(SampleOrder()).ToList();

            // 20 and 3.81 become 2000 and 381 cents, in the order the payments were added.
            Assert.Equal(new[] { ("Cash", 2000), ("Card", 381) }, payments.Select(p => (p.Label, p.Amount)));
        }

        [Fact]
        public void TicketPriceIsTheOrderSumWithABreakdownPerTaxRate()
        {
            var price = PluginPriceHelper.GetPrice(SampleOrder());

            // Pizza 2 x 10.005 + cheese 2 x 0.5 = 21.01 at 10%; water 1.4 x 2 = 2.80 without tax.
            Assert.Equal(2381, price.Taxed);
            Assert.Equal(new float?[] { 10, null }, price.TaxBreakdown.Select(b => b.TaxPercentage));
            Assert.Equal(new[] { 2101, 280 }, price.TaxBreakdown.Select(b => b.Taxed));
            // Untaxed is the taxed sum with its rate taken out, 2101 / 1.10 = 1910, while the line
            // without a rate keeps 280 both ways.
            Assert.Equal(new[] { 1910, 280 }, price.TaxBreakdown.Select(b => b.Untaxed));
            // The sum of the breakdown's untaxed values: 1910 + 280.
            Assert.Equal(2190, price.Untaxed);
        }

        [Fact]
        public void TimeToUnixCountsSecondsSince1970Utc()
        {
            Assert.Equal(1700000000, new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).TimeToUnix());
            // The same instant given as local time must give the same count, so the conversion
            // goes by the instant and not by the clock reading.
            Assert.Equal(1700000000, new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc).ToLocalTime().TimeToUnix());
        }

        [Fact]
        public void GetUrlTakesTheLinkOfTheAnswerOrNothing()
        {
            Assert.Equal("https://r.example/receipts/12", "{\"url\":\"https://r.example/receipts/12\"}".GetURL());
            // The link may also come under qrcode, with JSON-escaped slashes that must come out
            // unescaped.
            Assert.Equal("http://r.example/a/b", "{\"qrcode\":\"http:\\/\\/r.example\\/a\\/b\"}".GetURL());
            // An answer with neither key, and an empty answer, both give an empty string rather
            // than null or an exception.
            Assert.Equal("", "{\"error\":\"unknown merchant or location\"}".GetURL());
            Assert.Equal("", "".GetURL());
        }

        [Fact]
        public void VerifyUriAcceptsHttpAddressesEndingWithASlashOnly()
        {
            TestHost.Start();
            // VerifyUri is private, so it is reached by reflection, and any exception it throws
            // arrives wrapped in TargetInvocationException.
            var verify = typeof(BillivHttpClient).GetMethod("VerifyUri", BindingFlags.NonPublic | BindingFlags.Static);

            // A missing closing slash is added.
            Assert.Equal("http://127.0.0.1:1/api/", verify.Invoke(null, new object[] { "http://127.0.0.1:1/api" }).ToString());
            Assert.Equal("https://b.example/api/", verify.Invoke(null, new object[] { "https://b.example/api/" }).ToString());
            // A scheme other than http or https, and a relative address, are both refused with
            // PluginSettingsException.
            foreach (var bad in new[] { "ftp://b.example/api/", "api/" })
                Assert.IsType<PluginSettingsException>(Assert.Throws<TargetInvocationException>(() => verify.Invoke(null, new object[] { bad })).InnerException);
        }
    }
}
