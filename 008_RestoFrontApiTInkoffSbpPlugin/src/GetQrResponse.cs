/*
 * QR response; Pay shows or prints Data as the QR and polls PaymentId.
 */
namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class GetQrResponse : BaseResponse
    {
        public string Data { get; set; }
        public string PaymentId { get; set; }
    }
}
