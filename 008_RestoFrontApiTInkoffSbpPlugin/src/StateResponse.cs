/*
 * State response; Pay treats a Status of CONFIRMED as paid.
 */
namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class StateResponse : BaseResponse
    {
        public string Status { get; set; }
        public string PaymentId { get; set; }
    }
}
