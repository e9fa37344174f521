/*
 * Cancel response that adds a Status string to the common response fields.
 */
namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class CancelResponse : BaseResponse
    {
        public string Status { get; set; }
    }
}
