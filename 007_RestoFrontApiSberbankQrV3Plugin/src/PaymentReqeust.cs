/*
 * Holds one request's fields as plain settable properties with snake_case names, and has no logic
 * or validation.
 */
namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public class PaymentReqeust
    {
        public string rq_uid { get; set; }
        public string rq_tm { get; set; }
        public string member_id { get; set; }
        public string partner_order_number { get; set; }
        public string tid { get; set; }
        public string id_qr { get; set; }
        public string pay_load { get; set; }
        /// <summary>
        /// The only numeric field, so it defaults to 0 rather than null when never set.
        /// </summary>
        public int amount { get; set; }
        public string currency { get; set; }
        public string operation_message { get; set; }
    }
}
