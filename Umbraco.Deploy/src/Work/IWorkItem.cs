using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// Represents a work item.
    /// </summary>
    public interface IWorkItem
    {
        /// <summary>
        /// Gets the work item unique identifier.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets or sets the work item status.
        /// </summary>
        WorkStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the work item progress comment.
        /// </summary>
        string Comment { get; set; }

        /// <summary>
        /// Gets or sets the work item owner name.
        /// </summary>
        string OwnerName { get; set; }

        /// <summary>
        /// Gets or sets the work item owner email.
        /// </summary>
        string OwnerEmail { get; set; }

        /// <summary>
        /// Gets or sets the work item progress percent.
        /// </summary>
        int Percent { get; set; }

        /// <summary>
        /// Gets or sets the work item processed work count.
        /// </summary>
        int WorkCount { get; set; }

        /// <summary>
        /// Gets or sets the work item processed item count.
        /// </summary>
        int ProcessCount { get; set; }

        /// <summary>
        /// Gets or sets the total work item execution duration.
        /// </summary>
        double Duration { get; set; }

        /// <summary>
        /// Gets or sets the work item fatal error.
        /// </summary>
        Exception Exception { get; set; }

        /// <summary>
        /// Executes the work item.
        /// </summary>
        /// <param name="context">The work item user context.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns>A task that can be awaited.</returns>
        Task ExecuteAsync(IWorkContext context, CancellationToken token);

        /// <summary>
        /// Tells the work item that the task has completed.
        /// </summary>
        void TaskComplete();

        /// <summary>
        /// Gets the work item context.
        /// </summary>
        IWorkContext Context { get; }

        /// <summary>
        /// Records what started the work item, as passed to its factory.
        /// </summary>
        string EventTrigger { get; }
    }
}
