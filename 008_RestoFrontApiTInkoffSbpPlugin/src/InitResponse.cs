/*
 * Init response whose PaymentId Pay passes on to GetQr.
 */
namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class InitResponse : BaseResponse
    {
        public string PaymentId { get; set; }
    }
}
