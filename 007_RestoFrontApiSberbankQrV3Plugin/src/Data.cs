/*
 * Declares the property-bag types of the plugin. SberbankData is the per-order record that the
 * payment processors store, update and read back, and the other classes mirror request and
 * response bodies of the QR payment service. They hold no logic. Their lowercase underscore names
 * are kept as they are, so renaming a property changes the field name that serialization maps it
 * to.
 */
using System;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    /// <summary>
    /// There is one record per order in Storage. Pay creates it after a QR is generated, the
    /// polling loop marks it PAID, and CanPaySilently, PaySilently and the cheque hook read it
    /// back.
    /// </summary>
    public class SberbankData
    {

        public Guid orderId { get; set; }

        /// <summary>
        /// Becomes PAID only once the state polled in Pay reads PAID; the silent-payment checks
        /// test for exactly that value.
        /// </summary>
        public OrderStatusEnum status { get; set; }

        public bool? processed { get; set; }

        public string idempotency { get; set; }

        /// <summary>
        /// Holds the QR generation response. Its order_form_url is printed and shown, and the whole
        /// object is passed back each time the state is polled.
        /// </summary>
        public Status response { get; set; }

        public QrRequest request { get; set; }

        public PaymentRequest payment { get; set; }

        /// <summary>
        /// Holds the requested sum. Pay reuses a stored QR only when this equals the new sum:
        /// 1500.00 stored and 1500 requested match as decimals, while 1499.99 does not.
        /// </summary>
        public decimal sum { get; set; }

        public string auth_code { get; set; }
        public string operation_id { get; set; }

        public bool fastfood { get; set; }

        public bool isSberPayQR { get; set; }


        /// <summary>
        /// Set once the QR slip is printed and cleared when the record takes a new QR, so a given
        /// QR prints once.
        /// </summary>
        public bool printed { get; set; }
        public bool prepayment { get; set; }


    }

    public class StateReqeust
    {
        public string rq_uid { get; set; }
        public string rq_tm { get; set; }
        public string order_id { get; set; }
        public string tid { get; set; }
        public string partner_order_number { get; set; }
    }

    public class RevokeRequest
    {
        public string rq_uid { get; set; }
        public string rq_tm { get; set; }
        public string order_id { get; set; }
    }

    public class ReturnRequest
    {
        public string rq_uid { get; set; }
        public string rq_tm { get; set; }
        public string order_id { get; set; }
        public string operation_id { get; set; }
        public string operation_type { get; set; }
        public string auth_code { get; set; }
        public string id_qr { get; set; }
        /// <summary>
        /// Amount fields in these request types are int, so they carry no fractional part.
        /// </summary>
        public int cancel_operation_sum { get; set; }
        public string operation_currency { get; set; }
        public string tid { get; set; }
    }


    public class PaymentRequest
    {
        public string rq_uid { get; set; }
        public string rq_tm { get; set; }
        public string member_id { get; set; }
        public string partner_order_number { get; set; }
        public string tid { get; set; }
        public string id_qr { get; set; }
        public string pay_load { get; set; }
        public int amount { get; set; }
        public string currency { get; set; }
        public string operation_message { get; set; }



    }

    public class Status
    {

        public string rq_tm { get; set; }
        public string order_number { get; set; }
        public string order_form_url { get; set; }
        public string error_code { get; set; }
        public string rq_uid { get; set; }
        public string order_id { get; set; }
        public string order_state { get; set; }
        /// <summary>
        /// Pay takes the auth code and operation id from the first element of this list.
        /// </summary>
        public System.Collections.Generic.List<Param> order_operation_params { get; set; }


    }

    public class PaymentStatus
    {

        public string rq_tm { get; set; }
        public string order_number { get; set; }
        public string order_form_url { get; set; }
        public string error_code { get; set; }
        public string rq_uid { get; set; }
        public string order_id { get; set; }
        public string order_state { get; set; }
        /// <summary>
        /// Unlike Status, this holds a single Param rather than a list.
        /// </summary>
        public Param order_operation_params { get; set; }


    }

    

    public class Param
    {
        public string auth_code { get; set; }
        public string operation_id { get; set; }
    }


    public class OrderResponse
    {
        public Status status { get; set; }
    }

    public class PaymentOrderResponse
    {
        public PaymentStatus status { get; set; }
    }

    public class PaymentResponse
    {
        /// <summary>
        /// The payment reply nests its status one level deeper, under this property and then
        /// status.
        /// </summary>
        public PaymentOrderResponse PayRusClientQRRs { get; set; }
    }

    public class Item
    {
        public string position_name { get; set; }
        public int position_count { get; set; }
        public int position_sum { get; set; }
        public string position_description { get; set; }
    }

    public class QrRequest
    {
        public string rq_uid { get; set; }
        public string rq_tm { get; set; }
        public string member_id { get; set; }
        public string order_number { get; set; }
        public string order_create_date { get; set; }
        /// <summary>
        /// Each Item's position_count and position_sum are int, like order_sum.
        /// </summary>
        public System.Collections.Generic.List<Item> order_params_type { get; set; }
        public string id_qr { get; set; }
        public int order_sum { get; set; }
        public string currency { get; set; }
        public string description { get; set; }
        public string sbp_member_id { get; set; }
    }

    public partial class TokenResponse
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string token_type { get; set; }
        public string scope { get; set; }
    }



}
