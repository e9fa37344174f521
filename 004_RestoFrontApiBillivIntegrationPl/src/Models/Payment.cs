/*
 * One payment on a ticket, serialized as amount and label; the setters are public, so it has no
 * constructor.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    [DebuggerDisplay("Amount {Amount} : Label {Label}")]
    class Payment
    {
        [JsonProperty("amount")]
        public int Amount { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }
}
