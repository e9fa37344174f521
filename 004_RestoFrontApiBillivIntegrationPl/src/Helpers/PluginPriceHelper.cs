using System;
using System.Linq;
using Resto.Front.Api.BillivIntegrationPlugin.Models;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.BillivIntegrationPlugin.Helpers
{
    /// <summary>
    /// The ticket's totals from an order. Amounts are sent in cents; item sums include tax.
    /// </summary>
    static class PluginPriceHelper
    {
        internal static Price GetPrice(IOrder order)
        {
            // One line per tax rate over the order's items; a null rate is an item without tax.
            var breakdown = order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted)
                .GroupBy(i => i.TaxPercent)
                .Select(g => new TaxBreakdown
                {
                    TaxPercentage = (float?)g.Key,
                    Taxed = ToCents(g.Sum(i => i.ResultSum)),
                    Untaxed = ToCents(g.Sum(i => i.ResultSum) / (1 + (g.Key ?? 0) / 100))
                }).ToList();
            return new Price
            {
                Taxed = ToCents(order.ResultSum),
                Untaxed = breakdown.Sum(b => b.Untaxed),
                TaxBreakdown = breakdown
            };
        }

        internal static int ToCents(decimal sum)
        {
            return (int)Math.Round(sum * 100, MidpointRounding.AwayFromZero);
        }
    }
}
