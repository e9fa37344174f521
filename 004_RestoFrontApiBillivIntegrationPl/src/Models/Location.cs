/*
 * Point of sale sent at merchant registration, serialized as an object with id and name.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace Resto.Front.Api.BillivIntegrationPlugin.Models
{
    [DebuggerDisplay("Id {Id}: Name {Name}")]
    sealed class Location
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
