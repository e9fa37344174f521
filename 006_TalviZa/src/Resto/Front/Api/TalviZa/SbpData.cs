/*
 * Data shapes kept in the plugin's JSON list storage and mapped from the QR service's replies.
 * SbpData links an order to its QR, the sum that QR was issued for, a status and the latest state
 * reply. The other classes mirror the QR and state reply shapes.
 */
using System;

namespace Resto.Front.Api.TalviZa
{
    public class SbpData : IStorageItem
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }
        public bool? processed { get; set; }
        public decimal sum { get; set; }
        /// <summary>
        /// False for QRs issued at pre-bill print, which the timer settles. True for QRs created by
        /// Pay.
        /// </summary>
        public bool fastfood { get; set; }
        public QrResponse response { get; set; }
        public StateResponse state { get; set; }
    }

    public class QrResponse
    {
        public string qr { get; set; }
        public long timestamp { get; set; }
        public decimal sum { get; set; }
        public string checkId { get; set; }
    }

    public class Data
    {
        public string transactionId { get; set; }
        public int state { get; set; }
        public string stateMessage { get; set; }
    }

    public class Error
    {
        public int code { get; set; }
        public string description { get; set; }
    }

    public class StateResponse
    {
        public bool isSuccess { get; set; }
        public Error error { get; set; }
        public Data data { get; set; }
    }
}
