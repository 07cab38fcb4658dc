/*
 * Data carried to the back-office client that describes the current workspace, the target
 * workspace, the workspace lists and the permitted options.
 */
using System.Collections.Generic;

namespace Umbraco.Deploy.Configuration.UI
{
    public class ClientConfigurationInfo
    {
        public string CurrentWorkspaceType { get; set; }
        public string CurrentWorkspace { get; set; }
        /// <summary>
        /// Null when there is no workspace after the current one.
        /// </summary>
        public WorkspaceInfo Target { get; set; }
        public bool AllowRestoreOptions { get; set; }
        public bool AllowDeployOptions { get; set; }
        public bool DebugEnabled { get; set; }
        /// <summary>
        /// True when the current workspace type is local.
        /// </summary>
        public bool IsLocalWorkspace { get; set; }
        public string CurrentUserType { get; set; }
        public IEnumerable<string> CurrentUserAllowedSections { get; set; }
        public IEnumerable<WorkspaceInfo> RestoreWorkspaces { get; set; }
        public IEnumerable<WorkspaceInfo> Workspaces { get; set; }
    }
}
