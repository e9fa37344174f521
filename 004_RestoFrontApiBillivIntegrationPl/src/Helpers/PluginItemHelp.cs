using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.BillivIntegrationPlugin.Models;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.BillivIntegrationPlugin.Helpers
{
    /// <summary>
    /// The ticket's items from an order: each product that is not deleted, with its modifiers.
    /// Quantities are rounded to whole units and prices sent in cents.
    /// </summary>
    static class PluginItemHelp
    {
        internal static IEnumerable<Item> GetOrderItems(IOrder order)
        {
            return order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted)
                .Select(i => new Item(i.AssignedModifiers.Select(m => new Modifier(m.Product.Name, ToQuantity(m.Amount), null,
                                                                                   PluginPriceHelp.ToCents(m.Price), (float?)m.TaxPercent)).ToList(),
                                      i.Product.Name, ToQuantity(i.Amount), null, PluginPriceHelp.ToCents(i.Price), (float?)i.TaxPercent));
        }

        private static int ToQuantity(decimal amount)
        {
            return (int)Math.Round(amount, MidpointRounding.AwayFromZero);
        }
    }
}
