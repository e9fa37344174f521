using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.BillivIntegrationPlugin.Models;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.BillivIntegrationPlugin.Helpers
{
    /// <summary>
    /// The ticket's payments from an order: one per payment item, labelled with its payment type.
    /// </summary>
    static class PluginPaymentHelper
    {
        internal static IEnumerable<Payment> GetPayments(IOrder order)
        {
            return order.Payments.Select(p => new Payment { Amount = PluginPriceHelper.ToCents(p.Sum), Label = p.Type.Name });
        }
    }
}
