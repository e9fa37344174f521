/*
 * Pairs an order id with a sum to pay.
 */
using System;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class QrRequest
    {
        public Guid orderId { get; set; }
        public decimal sum { get; set; }
    }
}
