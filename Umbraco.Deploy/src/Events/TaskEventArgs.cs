using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Events
{
    /// <summary>
    /// Event args to execute tasks
    /// </summary>
    public class TaskEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskEventArgs"/> class.
        /// </summary>
        /// <example><code>new TaskEventArgs(workItem, new Dictionary&lt;string, object&gt;() { { "alias", alias } });</code></example>
        public TaskEventArgs(IWorkItem workItem, Dictionary<string, object> metadata = null)
        {
            WorkItem = workItem;
            Metadata = metadata;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskEventArgs"/> class.
        /// </summary>
        /// <example><code>new TaskEventArgs(workItem, ("alias", alias));</code></example>
        public TaskEventArgs(IWorkItem workItem, params (string Name, object Value)[] metadata)
        {
            WorkItem = workItem;
            // Duplicate names make ToDictionary throw ArgumentException, and a null name throws
            // too. Called with no tuples, Metadata is empty rather than null, unlike the other
            // constructor's default.
            Metadata = metadata.ToDictionary(x => x.Name, x => x.Value);
        }

        public IWorkItem WorkItem { get; }
        /// <summary>
        /// Gives the runtime type's full name, not the interface; throws if WorkItem is null.
        /// </summary>
        public string WorkItemType => WorkItem.GetType().ToString();
        public Dictionary<string, object> Metadata { get; }
    }
}
