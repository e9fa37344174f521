/*
 * Fields every request carries: TerminalKey, marked with TokenAttribute, and Token.
 */
namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class BaseRequest
    {
        [TokenAttribute]
        public string TerminalKey { get; set; }
        public string Token { get; set; }
    }
}
