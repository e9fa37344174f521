/*
 * Ticket totals: Price holds taxed and untaxed amounts plus a per-rate breakdown, all serialized
 * with snake_case keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    [DebuggerDisplay("Taxed {Taxed} : Untaxed {Untaxed}")]
    class Price
    {
        /// <summary>
        /// Nullable, so an unset total serializes as null.
        /// </summary>
        [JsonProperty("taxed")]
        public int? Taxed { get; set; }

        [JsonProperty("untaxed")]
        public int? Untaxed { get; set; }

        [JsonProperty("tax_breakdown")]
        public List<TaxBreakdown> TaxBreakdown { get; set; }
    }
    /// <summary>
    /// One entry per tax percentage, with its taxed and untaxed amounts as whole numbers.
    /// </summary>
    [DebuggerDisplay("TaxPercentage {TaxPercentage}: Taxed {Taxed}: Untaxed {Untaxed} ")]
    class TaxBreakdown
    {
        [JsonProperty("tax_percentage")]
        public float? TaxPercentage { get; set; }

        [JsonProperty("taxed")]
        public int Taxed { get; set; }

        [JsonProperty("untaxed")]
        public int Untaxed { get; set; }
    }
}
