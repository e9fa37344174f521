/*
 * Priced line element serialized with label, quantity, quantity_unit, unit_price and
 * tax_percentage keys; Item extends it with nested modifiers.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    [DebuggerDisplay("Quantity {Quantity} : QuantityUnit {QuantityUnit} : UnitPrice {UnitPrice} TaxPercentage {TaxPercentage}")]
    class Modifier
    {

        [JsonProperty("label")]
        public string Label { get; private set; }

        /// <summary>
        /// Quantity and unit price are whole numbers, so a fractional amount has to be converted by
        /// the caller before it reaches this type.
        /// </summary>
        [JsonProperty("quantity")]
        public int Quantity { get; private set; }

        [JsonProperty("quantity_unit")]
        public string QuantityUnit { get; private set; }

        [JsonProperty("unit_price")]
        public int UnitPrice { get; private set; }

        /// <summary>
        /// Nullable, so a line without a tax rate serializes as null rather than 0.
        /// </summary>
        [JsonProperty("tax_percentage")]
        public float? TaxPercentage { get; private set; }

        public Modifier(string label, int quantity, string quantityUnit, int unitPrice, float? taxPercentage)
        {
            Label = label;
            Quantity = quantity;
            QuantityUnit = quantityUnit;
            UnitPrice = unitPrice;
            TaxPercentage = taxPercentage;
        }
    }
}
