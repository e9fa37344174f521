/*
 * Fields every response carries; Pay checks Success after Init and GetQr.
 */
namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class BaseResponse
    {
        public string TerminalKey { get; set; }
        public bool Success { get; set; }
    }
}
