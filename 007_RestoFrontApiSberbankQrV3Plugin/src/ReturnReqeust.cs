/*
 * Carries one request's fields as plain settable properties, with no logic or checks on the
 * values.
 */
namespace Resto.Front.Api.SberbankQrV3Plugin
{
    public class  ReturnReqeust
    {
        public string rq_uid { get; set; }
        public string rq_tm { get; set; }
        public string order_id { get; set; }
        public string operation_id { get; set; }
        public string operation_type { get; set; }
        public string auth_code { get; set; }
        public string id_qr { get; set; }
        /// <summary>
        /// The only integer here; identifiers, time and currency stay strings and default to null.
        /// </summary>
        public int cancel_operation_sum { get; set; }
        public string operation_currency { get; set; }
        public string tid { get; set; }
    }
}
