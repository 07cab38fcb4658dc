using System;

namespace Umbraco.Deploy.Events
{
    /// <summary>
    /// Represents an event raised when a task has completed.
    /// </summary>
    public class TaskCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Metadata defaults to null, so callers that attach no extra data can omit it. Values are
        /// set only here; the private setters keep the args unchanged for every handler.
        /// </summary>
        public TaskCompletedEventArgs(Guid workId, string workItemType, bool cancelled, string metadata = null)
        {
            WorkId = workId;
            WorkItemType = workItemType;
            Cancelled = cancelled;
            // No check is made on any argument, so WorkItemType and Metadata may arrive null.
            Metadata = metadata;
        }

        /// <summary>
        /// Gets the work identifier.
        /// </summary>
        public Guid WorkId { get; private set; }

        /// <summary>
        /// Gets the work item type.
        /// </summary>
        public string WorkItemType { get; private set; }

        /// <summary>
        /// Whether the task was cancelled
        /// </summary>
        public bool Cancelled { get; private set; }

        /// <summary>
        /// Any custom metadata
        /// </summary>
        public string Metadata { get; private set; }
    }
}
