/*
 * Forwards work progress to browser clients over SignalR and picks the hub by work item type:
 * restore and disk-read items go to the restore hub, source deploy items go to the deploy hub, and
 * session items are dropped. Heartbeats and status updates are broadcast to all connected clients
 * with the server's local time. A failure while sending is discarded, so progress reporting does
 * not disturb the work item.
 */
using System;
using System.Web.Http;
using Microsoft.AspNet.SignalR;
using Umbraco.Deploy.Serialization;
using Umbraco.Deploy.UI.Controllers;
using Umbraco.Deploy.Work;
using Umbraco.Deploy.Work.WorkItems;

namespace Umbraco.Deploy.UI
{
    public class SignalRProgress : System.IProgress<WorkProgress>
    {
        private readonly IHubContext<IDeployHub> _deployHub;
        private readonly IHubContext<IRestoreHub> _restoreHub;

        public SignalRProgress(IHubContext<IDeployHub> deployHub, IHubContext<IRestoreHub> restoreHub)
        {
            _deployHub = deployHub;
            _restoreHub = restoreHub;
        }

        public void Report(WorkProgress value)
        {
            // do not do anything with session...
            if (value.Type == typeof(SessionWorkItem))
                return;

            // An unrecognized type throws NotImplementedException, which the catch below discards
            // along with hub errors.
            try
            {
                // Heartbeats carry only the id and a timestamp, and processing ends here without a
                // status update.
                if (value.IsHeartbeat)
                {
                    if (value.Type == typeof(TargetRestoreWorkItem) || value.Type == typeof(TargetPartialRestoreWorkItem) || value.Type == typeof(DiskReadWorkItem))
                        _restoreHub.Clients.All.Heartbeat(value.Id, DateTime.Now);
                    else if (value.Type == typeof(SourceDeployWorkItem))
                        _deployHub.Clients.All.Heartbeat(value.Id, DateTime.Now);
                    else
                        throw new NotImplementedException($"Unhandled heartbeat event from {value.Type}.");
                    return;
                }

                // The log text is sent only for Completed, Failed, Cancelled and Executing; any
                // other status sends an empty string.
                var log = string.Empty;
                switch (value.Status)
                {
                    case WorkStatus.Completed:
                    case WorkStatus.Failed:
                    case WorkStatus.Cancelled:
                    case WorkStatus.Executing:
                        log = value.Log;
                        break;
                }

                // Both restore item types produce the same SessionUpdated call, while disk-read
                // updates use DiskReadSessionUpdated, which takes no mismatch list. The exception
                // is serialized with DeployJsonConvert before sending.
                if (value.Type == typeof(TargetRestoreWorkItem))
                    _restoreHub.Clients.All.SessionUpdated(value.Id, value.Status, value.Comment, value.Percent, log, DeployJsonConvert.SerializeObject(value.Exception), DateTime.Now, value.MismatchList);
                else if (value.Type == typeof(TargetPartialRestoreWorkItem))
                    _restoreHub.Clients.All.SessionUpdated(value.Id, value.Status, value.Comment, value.Percent, log, DeployJsonConvert.SerializeObject(value.Exception), DateTime.Now, value.MismatchList);
                else if (value.Type == typeof(DiskReadWorkItem))
                    _restoreHub.Clients.All.DiskReadSessionUpdated(value.Id, value.Status, value.Comment, value.Percent, log, DeployJsonConvert.SerializeObject(value.Exception), DateTime.Now);
                else if (value.Type == typeof(SourceDeployWorkItem))
                    _deployHub.Clients.All.SessionUpdated(value.Id, value.Status, value.Comment, value.Percent, log, DeployJsonConvert.SerializeObject(value.Exception), DateTime.Now, value.MismatchList);
                else
                    throw new NotImplementedException($"Unhandled progress event from {value.Type}.");
            }
            catch
            {
                // ignored
            }
        }
    }
}
