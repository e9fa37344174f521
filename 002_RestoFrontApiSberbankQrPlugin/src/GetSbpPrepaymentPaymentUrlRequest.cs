/*
 * A plain data holder for an order identifier and a decimal sum.
 */
using System;
namespace Resto.Front.Api.SberbankQrPlugin
{
    public class GetSbpPrepaymentPaymentUrlRequest
    {
        public Guid orderId { get; set; }
        public decimal sum { get; set; }
    }
}
