using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.callaTix.Communication.Models.Pyrus
{
    /// <summary>
    /// A Pyrus form and the fields its tasks carry.
    /// </summary>
    public class Form
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("fields")]
        public List<Field> Fields { get; set; }
    }
}
