/*
 * Builds the merchant registration payload for one cash register: merchant details come from the
 * host restaurant and plugin settings, and the register becomes the single location. The result is
 * serialized with merchant and locations keys, and BillivHttpClient.Send posts it to
 * register_merchant.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.BillivIntegrationPlugin.Properties;
using Resto.Front.Api.Data.Device;

namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    class MerchantRegistrationData
    {
        [JsonProperty("merchant")]
        public Merchant Merchant { get; private set; }

        [JsonProperty("locations")]
        public List<Location> Locations { get; private set; }

        public MerchantRegistrationData(Merchant merchant, List<Location> locations)
        {
            this.Merchant = merchant;
            Locations = locations;
        }
    }
    sealed class MerchantRegistrationDataBuilder
    {
        public MerchantRegistrationData CreateMerchantRegistrationData(ICashRegisterInfo device)
        {
            // DepartmentId becomes the merchant id, matching the merchant_id query that
            // BillivHttpClient adds to each ticket request.
            var restaurant = PluginContext.Operations.GetHostRestaurant();
            // Unset logo, siret and ape settings become empty strings; company name, address and
            // tax id come from the restaurant unchanged.
            Merchant merchant = new Merchant(id: restaurant.DepartmentId.ToString(),
                                             name: restaurant.CompanyName,
                                             address: restaurant.LegalAddress,
                                             logoImgPath: Settings.Default.MerchantLogoImgPathURLInfo ?? "",
                                             siret: Settings.Default.MerchantSiretInfo ?? "",
                                             ape: Settings.Default.MerchantApeInfo ?? "",
                                             tva: restaurant.TaxId);
            PluginContext.Log.Info(JsonConvert.SerializeObject(merchant));
            var locations = CreateLocations(device).ToList();

            return new MerchantRegistrationData(merchant, locations);
        }

        /// <summary>
        /// Always returns one location whose id is the register's Id as text and whose name is the
        /// register's name.
        /// </summary>
        public IEnumerable<Location> CreateLocations(ICashRegisterInfo device)
        {
            return new List<Location>()
            {
            new Location()
            {
                    Id = device.Id.ToString(),
                    Name = device.Name
                }
            };
        }

        /// <summary>
        /// Delegates directly; each call reads the host restaurant afresh.
        /// </summary>
        public MerchantRegistrationData Build(ICashRegisterInfo device)
        {
            return CreateMerchantRegistrationData(device);
        }
    }
}
