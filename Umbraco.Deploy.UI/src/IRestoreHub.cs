/*
 * Adds a callback that reports progress of a restore session reading from disk.
 */
using System;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.UI
{
    public interface IRestoreHub : IDeployHub
    {
        // client methods
        void DiskReadSessionUpdated(Guid id, WorkStatus status, string comment, int percent, string log, string exceptionJson, DateTime serverTimestamp);
    }
}
