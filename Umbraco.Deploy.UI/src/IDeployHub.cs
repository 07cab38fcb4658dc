/*
 * Defines the callbacks a server pushes to clients about a deploy session identified by a Guid.
 */
using System;
using System.Collections.Generic;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.UI
{
    public interface IDeployHub
    {
        /// <summary>
        /// Reports status, progress percent, log, serialized exception and schema mismatches.
        /// </summary>
        void SessionUpdated(Guid id, WorkStatus status, string comment, int percent, string log, string exceptionJson, DateTime serverTimestamp, IEnumerable<SchemaMismatchException.MismatchDetails> mismatchList);
        void Heartbeat(Guid id, DateTime serverTimestamp);
    }
}
