using Newtonsoft.Json;

namespace Resto.Front.Api.callaTix.Communication.Models.Pyrus
{
    /// <summary>
    /// A form field; in a task it also holds the value, which Pyrus sends as text, a number or an
    /// object depending on the field type.
    /// </summary>
    public class Field
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public object Value { get; set; }
    }
}
