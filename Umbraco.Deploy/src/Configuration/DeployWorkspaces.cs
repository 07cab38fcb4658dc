/*
 * Builds the ordered list of deployment workspaces and answers which one is current, which comes
 * next, and which can be restored from. The list is a synthetic local workspace followed by the
 * configured ones. The current workspace is found by type alone; that type is taken from the
 * environment info and lowercased once, at construction. Every public method first ensures the
 * list exists, so configuration and the application URL are read only on the first call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Deploy.Environments;

namespace Umbraco.Deploy.Configuration
{
    public class DeployWorkspaces : IWorkspaces
    {
        public const string LocalWorkspaceType = "local";

        private bool _isInit;
        private object _initLocker = new object();
        private List<IWorkspace> _workspaces;
        private readonly string _currentWorkspaceType;
        private readonly IDeployConfig _deployConfig;
        private readonly ICurrentEnvironmentInfo _currentEnvironmentInfo;
        private readonly IRuntimeState _runtimeState;

        public DeployWorkspaces(IDeployConfig deployConfig, ICurrentEnvironmentInfo currentEnvironmentInfo, IRuntimeState runtimeState)
        {
            _deployConfig = deployConfig;
            _currentEnvironmentInfo = currentEnvironmentInfo;
            _runtimeState = runtimeState;
            // Computed once here, so later changes to the environment info are not seen.
            _currentWorkspaceType = GetCurrentWorkspaceType();
        }

        /// <summary>
        /// With a flag and a lock object, LazyInitializer runs the factory at most once, even under
        /// concurrent calls. _initLocker is passed by ref, which is why it is not readonly.
        /// </summary>
        private void EnsureInitialized() =>
            LazyInitializer.EnsureInitialized(
                ref _workspaces,
                ref _isInit,
                ref _initLocker,
                () =>
                {
                    // A null workspace list from configuration becomes an empty list, leaving the
                    // local workspace as the only entry.
                    var workspaces = _deployConfig.Workspaces?.ToList() ?? new List<IWorkspace>();

                    //The local workspace will contain the base sanitized url of the current workspace
                    //as we know it:

                    //e.g. scheme://host.au:port/ (without the vdir)

                    // the url is empty if not the current workspace, else we only need to sanitize it
                    var localWorkspace = WorkspaceElement.CreateWorkspace("Local", LocalWorkspaceType, _currentWorkspaceType == LocalWorkspaceType ? SanitizeUrl(_runtimeState.ApplicationUrl.ToString()) : string.Empty);
                    // Putting local at index 0 makes it the start of the chain that
                    // GetNextWorkspace and GetRestoreWorkspaces walk. Only when local is current
                    // does it carry the sanitized application URL; otherwise its URL is empty.
                    workspaces.Insert(0, localWorkspace);

                    return workspaces;
                });

        public IWorkspace GetCurrentWorkspace()
        {
            EnsureInitialized();
            // Types are compared by exact ordinal equality with the lowercased current type. The
            // first match wins, and the result is null when nothing matches.
            return _workspaces.FirstOrDefault(x => x.Type == _currentWorkspaceType);
        }

        public IWorkspace GetNextWorkspace()
        {
            EnsureInitialized();
            // Example: with [local, development, live] and current type development, idx is 1, so
            // live is returned. With current type live, idx becomes 3, which equals Count, so the
            // result is null.
            var idx = _workspaces.FindIndex(x => x.Type == _currentWorkspaceType);
            // If the current type matches no workspace, the first entry is returned, which is the
            // local workspace.
            if (idx < 0)
            {
                //return first
                return _workspaces.FirstOrDefault();
            }
            idx++;
            if (idx == _workspaces.Count)
            {
                return null;
            }

            return _workspaces[idx];
        }

        public IEnumerable<IWorkspace> GetWorkspaces()
        {
            EnsureInitialized();
            return _workspaces;
        }

        public IEnumerable<IWorkspace> GetRestoreWorkspaces()
        {
            EnsureInitialized();

            var restoreWorkspaces = new List<IWorkspace>();

            //find the current workspace index
            var currentIndex = _workspaces.FindIndex(x => x.Type == _currentWorkspaceType);
            // An unknown current type starts the scan at the beginning, so every workspace is
            // included.
            if (currentIndex < 0)
            {
                currentIndex = 0;
            }

            // Example: with [local, development, live] and current type development, the result is
            // [live]. With current type local, it is [development, live].
            for (var i = currentIndex; i < _workspaces.Count; i++)
            {
                if (_workspaces[i].Type != _currentWorkspaceType)
                {
                    restoreWorkspaces.Add(_workspaces[i]);
                }
            }

            return restoreWorkspaces;
        }

        /// <summary>
        /// True when some workspace follows the current one, or when the current type is unknown,
        /// because GetNextWorkspace then falls back to local.
        /// </summary>
        public bool AllowDeployOptions()
        {
            EnsureInitialized();
            return GetNextWorkspace() != null;
        }

        /// <summary>
        /// Uses the same test as AllowDeployOptions.
        /// </summary>
        public bool AllowRestoreOptions()
        {
            EnsureInitialized();
            return GetNextWorkspace() != null;
        }

        /// <summary>
        /// A null environment type is treated as local.
        /// </summary>
        private string GetCurrentWorkspaceType() => _currentEnvironmentInfo.Type?.ToLowerInvariant() ?? LocalWorkspaceType;

        private static string SanitizeUrl(string url)
            => url.ToLowerInvariant().TrimEnd('/');
    }
}
