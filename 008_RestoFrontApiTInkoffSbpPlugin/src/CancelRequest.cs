/*
 * Cancel request that adds a PaymentId, marked with TokenAttribute like TerminalKey.
 */
namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class CancelRequest : BaseRequest
    {
        [TokenAttribute]
        public string PaymentId { get; set; }
    }
}
