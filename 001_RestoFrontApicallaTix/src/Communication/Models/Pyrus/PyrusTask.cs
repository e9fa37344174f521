using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.callaTix.Communication.Models.Pyrus
{
    /// <summary>
    /// A task of a form register, with its field values.
    /// </summary>
    public class PyrusTask
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("fields")]
        public List<Field> Fields { get; set; }
    }
}
