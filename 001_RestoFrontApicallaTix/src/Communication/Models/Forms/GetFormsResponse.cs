/*
 * Deserialization target for the forms list reply, mapping its JSON "forms" array onto Forms.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.callaTix.Communication.Models.Pyrus;

namespace Resto.Front.Api.callaTix.Communication.Models.Forms
{
    public class GetFormsResponse
    {
        [JsonProperty("forms")]
        public List<Form> Forms { get; set; }
    }
}
