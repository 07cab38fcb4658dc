// Stand-in for the host CMS: options of a BackgroundTaskRunner.
namespace Umbraco.Web.Scheduling
{
    /// <summary>
    /// Options of a <see cref="BackgroundTaskRunner{T}"/>.
    /// </summary>
    public class BackgroundTaskRunnerOptions
    {
        /// <summary>
        /// Whether the runner registers with the hosting environment, so that it stops (and lets
        /// the running task end) when the application shuts down.
        /// </summary>
        public bool Hosted { get; set; } = true;

        /// <summary>
        /// Whether the runner's worker stays alive, waiting for tasks, when its queue is empty;
        /// otherwise the worker ends and starts again when a task is added.
        /// </summary>
        public bool KeepAlive { get; set; }

        /// <summary>
        /// Whether the worker runs on a dedicated thread rather than on the thread pool.
        /// </summary>
        public bool LongRunning { get; set; }
    }
}
