/*
 * Deserialization target for a form register reply, mapping its JSON "tasks" array onto Tasks.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.callaTix.Communication.Models.Pyrus;

namespace Resto.Front.Api.callaTix.Communication.Models.Task
{
    public class GetTasksResponse
    {
        [JsonProperty("tasks")]
        public List<PyrusTask> Tasks { get; set; }
    }
}
