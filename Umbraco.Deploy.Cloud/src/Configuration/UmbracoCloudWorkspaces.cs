/*
 * Builds the ordered workspace chain for the current environment: a generated local workspace
 * first, then those configured in the deploy config, with an optional baseline kept aside. The
 * current type is fixed once at construction from the environment name. The list and baseline are
 * built lazily on first use, and every public method calls EnsureInitialized before reading them.
 * Next, restore and option answers all come from positions relative to the current type in that
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Deploy.Environments;
using Umbraco.Core;
using Umbraco.Core.Composing;

namespace Umbraco.Deploy.Cloud.Configuration
{
    public class UmbracoCloudWorkspaces : IWorkspaces
    {
        private bool _isInit;

        private List<IWorkspace> _workspaces;

        private IWorkspace _baseline;

        private string _currentWorkspaceType;

        private readonly IDeployCloudConfig _deployConfig;
        private readonly ICurrentEnvironmentInfo _currentEnvironmentInfo;
        private readonly IRuntimeState _runtimeState;

        private object _initLocker = new object();

        /// <summary>
        /// Environment names that map to a hosted type; any other name, matched case-insensitively,
        /// makes the current type local.
        /// </summary>
        private readonly IReadOnlyList<string> _workspaceNames = new List<string>
        {
            UmbracoCloudWorkspaceTypes.Development,
            UmbracoCloudWorkspaceTypes.Staging,
            UmbracoCloudWorkspaceTypes.Live,
        };

        public UmbracoCloudWorkspaces(IDeployCloudConfig deployConfig, ICurrentEnvironmentInfo currentEnvironmentInfo, IRuntimeState runtimeState)
        {
            _deployConfig = deployConfig;
            _currentEnvironmentInfo = currentEnvironmentInfo;
            _runtimeState = runtimeState;
            _currentWorkspaceType = GetCurrentWorkspaceType();
        }

        // initializes the workspaces - only once
        private void EnsureInitialized()
        {
            // Runs the factory once under the lock, even with concurrent callers. _baseline is set
            // inside it, so it is only meaningful after this call.
            LazyInitializer.EnsureInitialized(ref _workspaces, ref _isInit, ref _initLocker, () =>
            {
                var workspaces = _deployConfig.Workspaces?.ToList() ?? new List<IWorkspace>();

                // local workspace
                var localWorkspace = WorkspaceElement.CreateWorkspace("Local", UmbracoCloudWorkspaceTypes.Local,
                    _currentWorkspaceType == UmbracoCloudWorkspaceTypes.Local ? SanitizeUrl(_runtimeState.ApplicationUrl.ToString()) : string.Empty);

                // The local workspace gets a URL only when running locally: the application URL,
                // lowercased and with no trailing slash. Inserting it at index 0 makes it precede
                // the configured workspaces, which the next and restore ordering relies on.
                workspaces.Insert(0, localWorkspace);

                // add baseline workspace (if relevant)
                // if we're a sandbox, there is always an upstream,
                // if we're the live environment, there is an upstream until we establish an online automation workspace (dev or inbound)
                if (!string.IsNullOrEmpty(_deployConfig.Upstream) &&
                    (_currentWorkspaceType == UmbracoCloudWorkspaceTypes.Development ||
                     (_currentWorkspaceType == UmbracoCloudWorkspaceTypes.Live &&
                      workspaces.All(x => x.Type != UmbracoCloudWorkspaceTypes.Development))))
                {
                    // A baseline is created when an upstream is set and the current type is
                    // development, or when it is live and no development workspace is configured.
                    // It is kept out of _workspaces.
                    _baseline = WorkspaceElement.CreateWorkspace("Baseline", UmbracoCloudWorkspaceTypes.Baseline, _deployConfig.Upstream);
                }

                return workspaces;
            });
        }

        public IWorkspace GetCurrentWorkspace()
        {
            EnsureInitialized();
            return _workspaces.FirstOrDefault(x => x.Type == _currentWorkspaceType);
        }

        public IWorkspace GetNextWorkspace()
        {
            EnsureInitialized();

            var index = _workspaces.FindIndex(x => x.Type == _currentWorkspaceType);
            // If the current type is not in the list, the first workspace, local, is returned.
            if (index < 0) return _workspaces.FirstOrDefault();

            index++;
            // With local, development, staging and live and current staging, index 2 becomes 3 and
            // live is returned. From the last entry the index reaches Count and null is returned.
            return index == _workspaces.Count ? null : _workspaces[index];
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


            // find current workspace
            // get all workspaces after current
            // for each workspace that is not current
            // add to list
            // If the current type is not found, the whole list is taken.
            var index = Math.Max(0, _workspaces.FindIndex(x => x.Type == _currentWorkspaceType));
            for (; index < _workspaces.Count; index++)
            {
                // Skips the current workspace itself. With current development at index 1, staging
                // and live are returned.
                if (_workspaces[index].Type != _currentWorkspaceType)
                    restoreWorkspaces.Add(_workspaces[index]);
            }

            // if a baseline is available and not already there,
            // add it to returned value
            if (_baseline != null)
            {
                if (restoreWorkspaces.All(x => x.Type != UmbracoCloudWorkspaceTypes.Baseline))
                    restoreWorkspaces.Add(_baseline);
            }

            return restoreWorkspaces;
        }

        public bool AllowDeployOptions()
        {
            EnsureInitialized();
            // False when the current workspace is last in the chain.
            return GetNextWorkspace() != null;
        }

        public bool AllowRestoreOptions()
        {
            EnsureInitialized();
            // Restore is also offered from the last workspace when a baseline exists.
            return GetNextWorkspace() != null || _baseline != null;
        }

        private string GetCurrentWorkspaceType()
        {
            var name = _currentEnvironmentInfo.Name;

            // For example, "Staging" or "STAGING" yields "staging", and an unlisted name yields
            // "local".
            return _workspaceNames.FirstOrDefault(x => x.InvariantEquals(name))?.ToLowerInvariant()
                ?? UmbracoCloudWorkspaceTypes.Local;
        }

        private static string SanitizeUrl(string url)
        {
            return url.ToLowerInvariant().TrimEnd('/');
        }
    }
}
