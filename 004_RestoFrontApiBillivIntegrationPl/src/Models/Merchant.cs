/*
 * Merchant identity in two shapes: MerchantInfo carries name, address, logo path, siret, ape and
 * tva under snake_case JSON keys, and Merchant adds an id. Tickets embed MerchantInfo, while
 * registration sends the Merchant with its id.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    [DebuggerDisplay("Name {Name}: Ape {Ape}: Tva {Tva}")]
    class Merchant : MerchantInfo
    {
        [JsonProperty("id")]
        public string Id { get; private set; }

        public Merchant(string id, string name, string address, string logoImgPath, string siret, string ape, string tva)
            : base(name, address, logoImgPath, siret, ape, tva)
        {
            Id = id;
        }
    }
    [DebuggerDisplay("Name {Name}: Ape {Ape}: Tva {Tva}")]
    class MerchantInfo
    {
        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("address")]
        public string Address { get; private set; }

        [JsonProperty("logo_img_path")]
        public string LogoImgPath { get; private set; }

        [JsonProperty("siret")]
        public string Siret { get; private set; }

        [JsonProperty("ape")]
        public string Ape { get; private set; }

        [JsonProperty("tva")]
        public string Tva { get; private set; }

        /// <summary>
        /// Values are stored as given; CreateTicket and MerchantRegistrationDataBuilder pass empty
        /// strings for unset logo, siret and ape settings.
        /// </summary>
        public MerchantInfo(string name, string address, string logoImgPath, string siret, string ape, string tva)
        {
            Name = name;
            Address = address;
            LogoImgPath = logoImgPath;
            Siret = siret;
            Ape = ape;
            Tva = tva;
        }
    }
}
