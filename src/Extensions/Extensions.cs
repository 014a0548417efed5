/*
 * Lets a fire-and-forget task report its failures. LogExceptions attaches a continuation that runs
 * only when the task faults and logs the message of each flattened inner exception.
 */
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.TallaRel.Extensions
{
    public static class Extensions
    {
        public static Task LogExceptions(this Task task)
        {
            return task.ContinueWith(t =>
            {
                foreach (var e in t.Exception.Flatten().InnerExceptions)
                {
                    PluginContext.Log.Error(e.Message);
                }
            },
            TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
