using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// Represents the progress of an activity.
    /// </summary>
    public interface IWorkProgressReport
    {
        /// <summary>
        /// Gets the activity unique identifier.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets the activity status.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        WorkStatus Status { get; }

        /// <summary>
        /// Gets the activity status comment.
        /// </summary>
        string Comment { get; }

        /// <summary>
        /// Gets the activity progress percent, -1 if unknown.
        /// </summary>
        int Percent { get; }

        /// <summary>
        /// Gets a value indicating whether the report is an heartbeat.
        /// </summary>
        bool IsHeartbeat { get; }

        /// <summary>
        /// Gets the exception, if any.
        /// </summary>
        Exception Exception { get; }

        /// <summary>
        /// Log text of the activity, if any.
        /// </summary>
        string Log { get; }

        /// <summary>
        /// Schema mismatches found; null when there are none.
        /// </summary>
        IEnumerable<SchemaMismatchException.MismatchDetails> MismatchList { get; }

        /// <summary>
        /// Type of the work item being reported on.
        /// </summary>
        Type Type { get; }
    }
}
