using System;
using Resto.Front.Api.SberbankQrV3Plugin;

namespace Resto.Front.Api.SberbankQrPlugin
{
    /// <summary>
    /// One bank order of a front order, kept by Storage in data.json. A QR made at bill printing
    /// keeps the creation reply and the request sent; a code the guest showed keeps the pay request
    /// instead. CancelAndReturn takes the refund's currency, sum and QR id from whichever is there.
    /// </summary>
    public class SberbankData
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }

        /// <summary>
        /// Whether the last revoke or refund call got a reply; null until one is made.
        /// </summary>
        public bool? processed { get; set; }

        /// <summary>
        /// The bank's reply; status.order_id names the bank order in every later call.
        /// </summary>
        public OrderResponse response { get; set; }
        public QrRequest request { get; set; }
        public PaymentReqeust payment { get; set; }
        public decimal sum { get; set; }

        /// <summary>
        /// From the first operation of the PAID reply; a refund sends them back.
        /// </summary>
        public string auth_code { get; set; }
        public string operation_id { get; set; }

        /// <summary>
        /// Set by GetSbpPrepaymentPaymentUrl: once PAID the timer books a prepayment instead of
        /// paying the order.
        /// </summary>
        public bool prepayment { get; set; }
    }
}
