/*
 * Defines workspace kinds numbered from Local 0 to Live 3, and a contract returning restore-source
 * workspaces for a URL.
 */
using System.Collections.Generic;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;

namespace Umbraco.Deploy.Cloud
{
    public enum WorkspaceType { Local = 0, Development = 1, Staging = 2, Live = 3, };

    public interface IRestoreWorkspaceSources
    {
        IEnumerable<WorkspaceElement> RestoreWorkSpaceSources(string url);
    }
}
