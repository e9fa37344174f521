/*
 * Order line sent in a ticket: a Modifier's label, quantity, unit, price and tax fields, passed
 * straight to the base constructor, plus the list of modifiers attached to that line.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    [DebuggerDisplay("Label {Label}: Quantity {Quantity}: QuantityUnit {QuantityUnit} : UnitPrice {UnitPrice} : TaxPercentage {TaxPercentage}")]
    sealed class Item : Modifier
    {
        public List<Modifier> Modifiers { get; private set; }

        public Item(List<Modifier> modifiers, string label, int quantity, string quantityUnit, int unitPrice, float? taxPercentage)
            : base(label, quantity, quantityUnit, unitPrice, taxPercentage)
        {
            Modifiers = modifiers;
        }
    }
}
