/*
 * Receipt data sent with Init: contact fields with fixed default values, a taxation string and a
 * list of items, together with enums that name the taxation systems and tax rates.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public class Receipt
    {
        public string Email { get; set; } = "buyer@shop.example";
        public string Phone { get; set; } = "+70000000000";
        /// <summary>
        /// The initializer reads the setting each time a Receipt is built, not once.
        /// </summary>
        public string Taxation { get; set; } = Properties.Settings.Default.taxation;
        public List<Item> Items { get; set; }
    }
    public enum Taxation {
        osn, // — общая,
        usn_income, // — упрощенная (доходы),
    }
    /// <summary>
    /// An item has integer Price and Amount and a decimal Quantity.
    /// </summary>
    public class Item {
        public string Name { get; set; }
        public int Price { get; set; }
        public decimal Quantity { get; set; }
        public int Amount { get; set; }
        public Tax Tax { get; set; }
    }
    public enum Tax {
         none,
         vat0,
         vat10,
         vat18,
         vat110,
         vat118,
         vat20
    }
}
