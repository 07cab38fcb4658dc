/*
 * Holds per-entity-type capability flags and node exclusion lists, and combines them into per-node
 * checks. Queueing, comparing and partial restore each need their flag and a node that is not
 * excluded, while full restore depends only on the node id and its own flag.
 */
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Deploy.Transfer
{
    public class DeployRegisteredEntityTypeDetailOptions
    {
        public bool SupportsQueueForTransfer { get; set; }
        public bool SupportsQueueForTransferOfDescendents { get; set; }
        public bool SupportsRestore { get; set; }
        public bool SupportsPartialRestore { get; set; }
        public bool SupportsPartialRestoreFromRoot { get; set; }
        public bool SupportsCompare { get; set; }

        public bool PermittedToRestore { get; set; }
        public List<string> ExcludedNodeIds { get; set; } = new List<string>();
        public List<string> ExcludedPartialNodeIds { get; set; } = new List<string>();

        public bool CanQueueForTransfer(string nodeId)
        {
            return SupportsQueueForTransfer && !IsExcludedFromDeployOperations(nodeId);
        }

        public bool CanCompare(string nodeId)
        {
            return SupportsCompare && !IsExcludedFromDeployOperations(nodeId);
        }

        public bool CanRestore(string nodeId)
        {
            // Only the node id "-1" with SupportsRestore set passes, and the exclusion lists are
            // not consulted here.
            return nodeId == "-1" && SupportsRestore;
        }

        public bool CanPartialRestore(string nodeId)
        {
            return SupportsPartialRestore && !IsExcludedFromDeployOperations(nodeId);
        }

        private bool IsExcludedFromDeployOperations(string nodeId)
        {
            // A node is excluded on an exact match in ExcludedNodeIds, or when any
            // ExcludedPartialNodeIds entry is a substring of it; for example, partial entry "12"
            // excludes node "3124".
            return ExcludedNodeIds.Contains(nodeId) || ExcludedPartialNodeIds.Any(x => nodeId.Contains(x));
        }
    }
}
