/*
 * Maps a work item's runtime type to a back-office operation: a session item counts as a restore,
 * a source deploy as a transfer, anything else as Other.
 */
using Umbraco.Deploy.Work.WorkItems;

namespace Umbraco.Deploy.Work
{
    internal static class WorkItemExtensions
    {
        public static DeployOperation GetBackOfficeDeployOperation(this IWorkItem workItem)
        {
            if (workItem is SessionWorkItem)
                return DeployOperation.BackOfficeRestore;

            if (workItem is SourceDeployWorkItem)
                return DeployOperation.BackOfficeTransfer;

            return DeployOperation.Other;
        }
    }
}
