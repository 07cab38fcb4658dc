/*
 * Restore-source provider that lists nothing: every call throws NotSupportedException, whatever
 * URL is given.
 */
using System;
using System.Collections.Generic;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;

namespace Umbraco.Deploy.Cloud
{
    public class NullRestoreWorkspaceTargets : IRestoreWorkspaceSources
    {
        /// <inheritdoc/>
        public IEnumerable<WorkspaceElement> RestoreWorkSpaceSources(string url) => throw new System.NotSupportedException();
    }
}
