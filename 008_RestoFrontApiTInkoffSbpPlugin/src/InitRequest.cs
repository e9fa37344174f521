/*
 * Payment-creation request; Pay sets Amount to the sum times 100, truncated to an int.
 * TokenAttribute is an empty marker.
 */
using System;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class InitRequest : BaseRequest
    {
        [Token]
        public int Amount { get; set; }
        [Token]
        public string OrderId { get; set; }
        public Receipt Receipt { get; set; }
    }
    public class TokenAttribute : Attribute
    {

    }
}
