using System;
using System.Linq;
using Umbraco.Deploy.Configuration;

namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// An <see cref="IExtractEnvironmentInfo"/> that extracts environment info from the configuration.
    /// </summary>
    public class ConfigurationEnvironmentInfoExtractor : IExtractEnvironmentInfo
    {
        private readonly IWorkspaces _workspaces;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationEnvironmentInfoExtractor"/> class.
        /// </summary>
        public ConfigurationEnvironmentInfoExtractor(IWorkspaces workspaces)
        {
            _workspaces = workspaces;
        }

        /// <inheritdoc/>
        public IEnvironmentInfo ResolveEnvironmentInfo(string url)
        {
            // Prefix match ignoring case, and the first match in the order GetRestoreWorkspaces
            // returns wins. A workspace URL that prefixes another's can therefore capture its
            // URLs. A null url throws here.
            var restoreWorkspace = _workspaces.GetRestoreWorkspaces().FirstOrDefault(x => url.StartsWith(x.Url, StringComparison.InvariantCultureIgnoreCase));
            if (restoreWorkspace == null)
            {
                // Null signals that no configured restore environment matches this URL.
                return null;
            }

            // The full requested url is kept, not the workspace's base url.
            return new EnvironmentInfo(restoreWorkspace.Type, restoreWorkspace.Name, restoreWorkspace.Id.ToString(), url);
        }
    }
}
