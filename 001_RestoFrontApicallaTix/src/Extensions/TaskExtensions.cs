/*
 * Attaches a continuation that logs every flattened inner exception of a faulted task. The
 * returned task is that continuation, which ends canceled rather than completed when the original
 * task does not fault.
 */
using System.Threading.Tasks;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;

namespace Resto.Front.Api.callaTix.Extensions
{
    public static class TaskExtensions
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TaskExtensions));

        public static Task LogExceptions(this Task task)
        {
            return task.ContinueWith(
                t =>
                {
                    // t.Exception is non-null here because OnlyOnFaulted runs this only for
                    // faulted tasks; Flatten unwraps nested AggregateExceptions.
                    foreach (var e in t.Exception.Flatten().InnerExceptions)
                        _logger.Error("Catch error in task", e, nameof(LogExceptions));
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
