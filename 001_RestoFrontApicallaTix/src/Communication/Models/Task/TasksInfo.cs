/*
 * Holds a list of Pyrus tasks, with no JSON property names.
 */
using System.Collections.Generic;
using Resto.Front.Api.callaTix.Communication.Models.Pyrus;

namespace Resto.Front.Api.callaTix.Communication.Models.Task
{
    public class TasksInfo
    {
        public List<PyrusTask> Tasks { get; set; }
    }
}
