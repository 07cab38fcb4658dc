// Stand-in for the host CMS: a unit of work run by a BackgroundTaskRunner.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Umbraco.Web.Scheduling
{
    /// <summary>
    /// A task that a <see cref="BackgroundTaskRunner{T}"/> runs; the runner disposes it once it has run.
    /// </summary>
    public interface IBackgroundTask : IDisposable
    {
        /// <summary>Runs the task synchronously (used when <see cref="IsAsync"/> is false).</summary>
        void Run();

        /// <summary>Runs the task asynchronously (used when <see cref="IsAsync"/> is true).</summary>
        Task RunAsync(CancellationToken token);

        /// <summary>Whether the runner calls <see cref="RunAsync"/> rather than <see cref="Run"/>.</summary>
        bool IsAsync { get; }
    }
}
