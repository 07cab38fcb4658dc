// Stand-in for the host CMS: arguments of the BackgroundTaskRunner task events.
using System;

namespace Umbraco.Web.Scheduling
{
    /// <summary>
    /// Arguments of the task events of a <see cref="BackgroundTaskRunner{T}"/>.
    /// </summary>
    public class TaskEventArgs<T> : EventArgs
        where T : IBackgroundTask
    {
        public TaskEventArgs(T task, Exception exception = null)
        {
            Task = task;
            Exception = exception;
        }

        /// <summary>The task the event is about.</summary>
        public T Task { get; }

        /// <summary>The exception the task threw, if any.</summary>
        public Exception Exception { get; }
    }
}
