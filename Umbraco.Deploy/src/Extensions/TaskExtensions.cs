using System;
using System.Threading.Tasks;

namespace Umbraco.Deploy.Extensions
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// Waits for a task for at most a given time.
        /// </summary>
        /// <returns>The result of the task if it completes in time, otherwise the value given for a timeout.</returns>
        /// <remarks>
        /// <para>The task is not cancelled on timeout. A task that fails in time rethrows its exception.</para>
        /// </remarks>
        public static async Task<T> Timeout<T>(this Task<T> task, TimeSpan timeout, T timeoutValue)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            var completed = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
            return completed == task ? await task.ConfigureAwait(false) : timeoutValue;
        }
    }
}
