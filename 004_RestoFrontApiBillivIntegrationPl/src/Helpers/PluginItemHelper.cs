using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.BillivIntegrationPlugin.Models;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.BillivIntegrationPlugin.Helpers
{
    /// <summary>
    /// The ticket's items from an order: each product that is not deleted, with its modifiers.
    /// Quantities and prices are integers (prices in cents): a whole amount is sent as it is, any
    /// other (a weighed item) as one unit at the line's price, price × amount.
    /// </summary>
    static class PluginItemHelper
    {
        internal static IEnumerable<Item> GetOrderItems(IOrder order)
        {
            return order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted)
                .Select(i => new Item(i.AssignedModifiers.Select(m => new Modifier(m.Product.Name, ToQuantity(m.Amount), null,
                                                                                   ToUnitPrice(m.Price, m.Amount), (float?)m.TaxPercent)).ToList(),
                                      i.Product.Name, ToQuantity(i.Amount), null, ToUnitPrice(i.Price, i.Amount), (float?)i.TaxPercent));
        }

        private static int ToQuantity(decimal amount)
        {
            return amount == Math.Truncate(amount) ? (int)amount : 1;
        }

        private static int ToUnitPrice(decimal price, decimal amount)
        {
            return PluginPriceHelper.ToCents(amount == Math.Truncate(amount) ? price : price * amount);
        }
    }
}
