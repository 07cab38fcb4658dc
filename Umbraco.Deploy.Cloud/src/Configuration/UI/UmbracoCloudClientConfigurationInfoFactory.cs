/*
 * Assembles the settings object the back office client receives for Umbraco Cloud: current
 * workspace, project identity from the deploy config, trial status and the workspace lists. Each
 * workspace entry gets back office and deploy URLs built from the global Umbraco path and the
 * EnvironmentController API base URL. A missing project alias and URL are derived from the project
 * name, and a headless setup hides the local workspace from the main list.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Compilation;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Deploy.Configuration.UI;
using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Extensions;
using Umbraco.Web;
using Umbraco.Web.Mvc;
using System.Web.Mvc;
using Umbraco.Core.Configuration;

namespace Umbraco.Deploy.Cloud.Configuration.UI
{
    public class UmbracoCloudClientConfigurationInfoFactory : IClientConfigurationInfoFactory<UmbracoCloudClientConfigurationInfo>
    {
        private readonly IWorkspaces _workspaces;
        private readonly IUmbracoContextAccessor _umbracoContextAccessor;
        private readonly IDeployCloudConfig _deployConfig;
        private readonly IGlobalSettings _globalSettings;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public UmbracoCloudClientConfigurationInfoFactory(
            IWorkspaces workspaces,
            IUmbracoContextAccessor umbracoContextAccessor,
            IDeployCloudConfig deployConfig,
            IGlobalSettings globalSettings,
            IHttpContextAccessor httpContextAccessor)
        {
            _workspaces = workspaces;
            _umbracoContextAccessor = umbracoContextAccessor;
            _deployConfig = deployConfig;
            _globalSettings = globalSettings;
            _httpContextAccessor = httpContextAccessor;
        }

        public UmbracoCloudClientConfigurationInfo GetConfigurationInfo()
        {
            // which workspace are we running in...
            if (_umbracoContextAccessor.UmbracoContext is null) throw new InvalidOperationException("UmbracoContext cannot be accessed");
            // Both contexts are required: the Umbraco context supplies IsDebug, and the HTTP
            // request context is needed to build the UrlHelper further down.
            if (_httpContextAccessor.HttpContext is null) throw new InvalidOperationException("HttpContext cannot be accessed");

            var current = _workspaces.GetCurrentWorkspace();
            if (current == null) throw new NullReferenceException("No current workspace could be resolved.");

            // test if we have Umbraco.Headless
            var isHeadless = HasAssembly("Umbraco.Headless"); // note that we don't necessarily know this assembly

            // a trial is active for N days
            var trialExpireDate = DateTime.MinValue;
            var trialDays = 0.0;
            // RoundtripKind keeps an explicit offset or Z marker in the parsed date. A date ten
            // days ahead gives about 10.0 days, a past date gives a negative value, and an
            // unparsable one leaves 0.
            if (!string.IsNullOrEmpty(_deployConfig.TrialExpireDate) && DateTime.TryParse(_deployConfig.TrialExpireDate, null, System.Globalization.DateTimeStyles.RoundtripKind, out trialExpireDate))
            {
                trialDays = trialExpireDate.Subtract(DateTime.UtcNow).TotalDays;
            }

            // IsTrial depends only on the setting being non-empty, so it is true even when the
            // date fails to parse.
            var result = new UmbracoCloudClientConfigurationInfo
            {
                CurrentWorkspace = current.Name,
                CurrentWorkspaceType = current.Type,

                ProjectId = _deployConfig.Id.ToString(),
                ProjectName = _deployConfig.Name,
                ProjectAlias = _deployConfig.Alias,
                ProjectUrl = _deployConfig.Url,

                AllowRestoreOptions = _workspaces.AllowRestoreOptions(),
                AllowDeployOptions = _workspaces.AllowDeployOptions(),

                DebugEnabled = _umbracoContextAccessor.UmbracoContext.IsDebug,
                IsHeadless = isHeadless,
                IsTrial = !string.IsNullOrEmpty(_deployConfig.TrialExpireDate),
                TrialExpireInDays = trialDays
            };

            //If the project alias and project url haven't been configured, then configure programmatically to the best of our ability
            if (string.IsNullOrWhiteSpace(result.ProjectAlias))
            {
                // Only a blank alias is derived. For example, "My  Site!" becomes "my-site", while
                // a configured alias is kept unchanged.
                result.ProjectAlias = ProjectNameToAlias(result.ProjectName);
            }
            if (string.IsNullOrWhiteSpace(result.ProjectUrl))
            {
                // Falls back to a fixed portal project address ending in the alias, which is
                // itself null when the project name is null.
                result.ProjectUrl = "https://www.cloudportal.example/project/" + result.ProjectAlias;
            }

            var urlHelper = new System.Web.Mvc.UrlHelper(_httpContextAccessor.HttpContext.Request.RequestContext);
            // Base URL of the EnvironmentController API, resolved from the current request; each
            // workspace's DeployUrl is built from it.
            var environmentControllerPath = urlHelper.GetUmbracoApiServiceBaseUrl<EnvironmentController>(controller => controller.CompleteSession(null));
            var umbracoPath = _globalSettings.Path;

            var nextWorkspace = _workspaces.GetNextWorkspace();
            if (nextWorkspace != null)
            {
                // Target describes the next workspace returned by GetNextWorkspace and stays null
                // when there is none.
                result.Target = new WorkspaceInfo
                {
                    Name = nextWorkspace.Name,
                    Url = nextWorkspace.Url,
                    UmbracoUrl = nextWorkspace.CreateWorkspaceUrl(umbracoPath),
                    DeployUrl = nextWorkspace.CreateWorkspaceUrl(environmentControllerPath),
                    Git = nextWorkspace.Git,
                    Type = nextWorkspace.Type,
                    Current = false
                };
            }

            // Current is set by comparing each workspace Id with the resolved current workspace.
            result.Workspaces = _workspaces.GetWorkspaces().Select(w => new WorkspaceInfo
            {
                Name = w.Name,
                Url = w.Url,
                UmbracoUrl = w.CreateWorkspaceUrl(umbracoPath),
                DeployUrl = w.CreateWorkspaceUrl(environmentControllerPath),
                Git = w.Git,
                Type = w.Type,
                Current = w.Id == current.Id
            }).ToList();

            // Restore entries are built the same way from the restore list, which can hold a
            // baseline workspace absent from the main list.
            result.RestoreWorkspaces = _workspaces.GetRestoreWorkspaces().Select(w => new WorkspaceInfo
            {
                Name = w.Name,
                Url = w.Url,
                UmbracoUrl = w.CreateWorkspaceUrl(umbracoPath),
                DeployUrl = w.CreateWorkspaceUrl(environmentControllerPath),
                Git = w.Git,
                Type = w.Type,
                Current = w.Id == current.Id
            }).ToList();

            // IsLocalWorkspace is set before the headless filter and is unaffected by it; that
            // filter only trims the main list, leaving Target and RestoreWorkspaces as built.
            result.IsLocalWorkspace = current.Type == "local";

            // for Umbraco.Headless, cannot use the local workspace
            if (isHeadless)
                result.Workspaces = result.Workspaces.Where(x => x.Type != "local").ToList();

            return result;
        }

        private static bool HasAssembly(string name)
        {
            // The trailing comma anchors the match to the simple name in an assembly's full name,
            // so "Umbraco.Headless.Client, Version=..." does not count as Umbraco.Headless.
            var startsWith = name + ",";
            return BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .Any(x => x.FullName.StartsWith(startsWith));
        }

        private static string ProjectNameToAlias(string projectName)
        {
            if (projectName == null) return null;

            // Letters, digits, spaces and hyphens are kept after æ, ø and å become ae, oe and aa;
            // every other character becomes a hyphen.
            var rgx = new Regex("[^a-zA-Z0-9 -]");
            var alias = projectName.ToLowerInvariant().Replace("æ", "ae").Replace("ø", "oe").Replace("å", "aa");
            alias = rgx.Replace(alias, "-").Replace(" ", "-");

            // Truncation to 63 characters happens before hyphens are trimmed and collapsed, so the
            // result can be shorter than 63.
            if (alias.Length >= 63) alias = alias.Substring(0, 63);

            alias = alias.Trim('-');
            // Collapses runs of hyphens into one, e.g. "a---b" becomes "a-b".
            alias = Regex.Replace(alias, "(-)\\1{1,}", "$1");

            return alias;
        }

        /// <summary>
        /// Non-generic interface entry point that forwards to the typed method.
        /// </summary>
        object IClientConfigurationInfoFactory.GetConfigurationInfo() => GetConfigurationInfo();
    }
}
