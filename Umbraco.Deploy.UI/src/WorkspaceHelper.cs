/*
 * Builds the ordered workspace list the deploy UI works from and answers questions about it. The
 * constructor reads the deploy configuration and detects the current type from the cloud
 * environment name. It then prepends a synthetic Local workspace and may make a Baseline from the
 * upstream setting. The next, restore and option methods all locate the current type in that list,
 * so its order (Local, then configured order) sets the deploy and restore targets.
 * ProjectNameToAlias stands apart and makes a hostname-style alias from a name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.UI.Extensions;
using Umbraco.Web;
using Umbraco.Deploy.UI.Models;
using Umbraco.Core.IO;

namespace Umbraco.Deploy.UI
{
    internal class WorkspaceHelper
    {
        private readonly List<DeployEnvironmentsConfiguration.WorkspaceElement> _workspaces;
        private readonly DeployEnvironmentsConfiguration.WorkspaceElement _baseline;
        private readonly string _currentWorkspaceType;

        /// <summary>
        /// Only these names are recognised from the environment name; any other name gives local.
        /// </summary>
        private readonly List<string> _workspaceNames = new List<string>
                                                            {
                                                                WorkspaceTypes.Development, WorkspaceTypes.Staging,
                                                                WorkspaceTypes.Live
                                                            };

        public WorkspaceHelper(string currentUrl)
        {
            Config = Current.Configs.DeployEnvironments();
            // ToList makes a copy, so inserting Local below leaves the configuration's list
            // unchanged; a null list becomes empty.
            _workspaces = Config.Workspaces?.ToList() ?? new List<DeployEnvironmentsConfiguration.WorkspaceElement>();

            // This must run before Local is built, because only a local run gives Local the
            // request URL; elsewhere its URL is empty.
            _currentWorkspaceType = GetCurrentWorkspaceType();

            var localWorkspace= DeployEnvironmentsConfiguration.WorkspaceElement.CreateWorkspace(
                            "Local",
                            WorkspaceTypes.Local,
                            _currentWorkspaceType == WorkspaceTypes.Local ? SanitizeUrl(currentUrl) : string.Empty);
            _workspaces.Insert(0, localWorkspace);

            if (!string.IsNullOrEmpty(Config.Upstream))
            {
                // Baseline needs an upstream and a current type of development, or live with no
                // development workspace; staging, for example, never gets one.
                if (_currentWorkspaceType == WorkspaceTypes.Development ||
                    (_currentWorkspaceType == WorkspaceTypes.Live && _workspaces.All(x => x.Type != WorkspaceTypes.Development)))
                {
                    _baseline = DeployEnvironmentsConfiguration.WorkspaceElement.CreateWorkspace(
                        "Baseline",
                        WorkspaceTypes.Baseline,
                        Config.Upstream);
                }
            }
        }

        public DeployEnvironmentsConfiguration.IDeployConfig Config { get; }

        public DeployEnvironmentsConfiguration.WorkspaceElement GetCurrentWorkspace()
        {
            return _workspaces.FirstOrDefault(x => x.Type == _currentWorkspaceType);
        }

        public DeployEnvironmentsConfiguration.WorkspaceElement GetNextWorkspace()
        {
            // With [Local, Development, Live], development is at index 1 and returns Live. Live is
            // at index 2, so the next index equals Count and the result is null. A type not in the
            // list returns the first entry, which is Local.
            var index = _workspaces.FindIndex(x => x.Type == _currentWorkspaceType);
            if (index < 0)
            {
                return _workspaces.FirstOrDefault();
            }

            index++;
            return index == _workspaces.Count ? null : _workspaces[index];
        }

        public IEnumerable<DeployEnvironmentsConfiguration.WorkspaceElement> GetWorkspaces()
        {
            return _workspaces;
        }

        public IEnumerable<DeployEnvironmentsConfiguration.WorkspaceElement> GetRestoreWorkspaces()
        {
            var list = new List<DeployEnvironmentsConfiguration.WorkspaceElement>();

            // Takes the current workspace and everything after it, skipping the current one; if
            // the type is not found, the whole list is taken.
            for (int i = Math.Max(0, _workspaces.FindIndex(x => x.Type == _currentWorkspaceType)); i < _workspaces.Count; i++)
            {
                // With [Local, Development, Staging, Live] and current development, the loop
                // starts at index 1 and keeps Staging and Live.
                if (_workspaces[i].Type != _currentWorkspaceType)
                {
                    list.Add(_workspaces[i]);
                }
            }

            if (_baseline != null && list.Any(x => x.Type == WorkspaceTypes.Baseline) == false)
            {
                list.Add(_baseline);
            }

            return list;
        }

        public bool AllowDeployOptions()
        {
            if (GetNextWorkspace() != null)
            {
                return true;
            }

            return false;
        }

        public bool AllowRestoreOptions()
        {
            // Restore can be offered where deploy cannot: from the last workspace when a Baseline
            // exists, such as live with no development workspace.
            return GetNextWorkspace() != null || _baseline != null;
        }

        public bool IsPendingRestoreAvailable()
        {
            return false;
        }

        private static DirectoryInfo GetEnvironmentFolder()
        {
            DirectoryInfo dataDirectory = new DirectoryInfo(IOHelper.MapPath("~/"));

            try
            {
                return dataDirectory.Parent?.GetDirectories("environment").FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        private string GetCurrentWorkspaceType()
        {
            string environmentName = Umbraco.Deploy.Cloud.CloudInfos.EnvironmentName;

            // Matches case-insensitively and returns lowercase, so "Staging" gives "staging" and
            // callers' plain == checks against WorkspaceTypes succeed.
            return _workspaceNames.FirstOrDefault(x => x.InvariantEquals(environmentName))?.ToLowerInvariant() ?? WorkspaceTypes.Local;
        }

        private static string SanitizeUrl(string url)
        {
            // Every trailing slash is removed, so "Host/Path//" gives "host/path".
            return url.ToLowerInvariant().TrimEnd('/');
        }

        public string ProjectNameToAlias(string projectName)
        {
            if (projectName == null)
            {
                return null;
            }

            var regex = new Regex("[^a-zA-Z0-9 -]");
            // Lowercasing first lets uppercase Æ, Ø and Å map as well.
            var lowerCasedName = projectName.ToLowerInvariant()
                .Replace("æ", "ae")
                .Replace("ø", "oe")
                .Replace("å", "aa");

            // Every character other than a-z, 0-9, space or hyphen becomes a hyphen, and then
            // every space does too, so "My Blåbær Site!" reaches "my-blaabaer-site-".
            var maxLengthProjectName = regex.Replace(lowerCasedName, "-")
                .Replace(" ", "-");

            //Limit the output to a 63 character string to avoid it being too long
            //DNS Hostnames are based on 63 characters: https://support.dnsimple.com/articles/what-is-hostname/
            //App Name is used as a hostname so 63 chars is the MAXIMUM char count.
            if (maxLengthProjectName.Length >= 63)
            {
                maxLengthProjectName = maxLengthProjectName.Substring(0, 63);
            }

            // Trimming follows truncation, so the alias can end up under 63 characters;
            // "my-blaabaer-site-" becomes "my-blaabaer-site".
            maxLengthProjectName = maxLengthProjectName.Trim('-');
            // Collapses each run of two or more hyphens into one, so "a---b" gives "a-b".
            maxLengthProjectName = Regex.Replace(maxLengthProjectName, @"(-)\1{1,}", "$1");
            return maxLengthProjectName;
        }
    }
}
