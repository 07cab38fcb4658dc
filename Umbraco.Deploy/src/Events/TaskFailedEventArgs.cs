using System;

namespace Umbraco.Deploy.Events
{
    /// <summary>
    /// Represents an event raised when a task has failed.
    /// </summary>
    public class TaskFailedEventArgs : EventArgs
    {
        /// <summary>
        /// Exception comes before WorkItemType here, unlike the completed args, so positional
        /// callers must keep this order. Metadata defaults to null when omitted.
        /// </summary>
        public TaskFailedEventArgs(Guid workId, Exception exception, string workItemType, Uri remoteUrl, string metadata = null)
        {
            WorkId = workId;
            // Stored as given without validation, so Exception and RemoteUrl can be null and
            // handlers should check before use.
            Exception = exception;
            WorkItemType = workItemType;
            RemoteUrl = remoteUrl;
            Metadata = metadata;
        }

        /// <summary>
        /// Gets the work identifier.
        /// </summary>
        public Guid WorkId { get; private set; }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets the work item type.
        /// </summary>
        public string WorkItemType { get; private set; }

        /// <summary>
        /// Gets the remote URL.
        /// </summary>
        public Uri RemoteUrl { get; private set; }

        /// <summary>
        /// Any custom metadata
        /// </summary>
        public string Metadata { get; private set; }
    }
}
