/*
 * Header and footer text for a ticket, serialized as headline and footline; CreateTicket fills
 * them from the HeaderMessage and FooterMessage settings.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    [DebuggerDisplay("Headline {Headline} : Footline {Footline}")]
    class Messages
    {
        [JsonProperty("headline")]
        public string Headline { get; private set; }

        [JsonProperty("footline")]
        public string Footline { get; private set; }

        public Messages(string headline, string footline)
        {
            Headline = headline;
            Footline = footline;
        }
    }
}
