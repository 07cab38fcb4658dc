/*
 * Builds the settings object the deploy UI reads from the deploy environment configuration, the
 * application URL and the current request. GetConfigurationInfo makes one WorkspaceHelper and
 * requires a current workspace from it. It then fills the project, trial and option fields,
 * deriving a missing alias from the project name and a missing project URL from that alias. Each
 * listed workspace becomes a WorkspaceInfo whose UmbracoUrl and DeployUrl append the back-office
 * path or the environment controller's API path to the workspace URL.
 */
using Umbraco.Core;
using Umbraco.Core.Configuration;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.UI.Models;
using Umbraco.Web;
using Umbraco.Web.Mvc;
using System;
using System.Collections.Generic;
using System.Web.Compilation;
using System.Globalization;

namespace Umbraco.Deploy.UI.Config
{
    internal class ConfigurationInfo
    {
        /// <summary>
        /// Compares against the full name up to its first comma, so "Umbraco.Headless" matches
        /// "Umbraco.Headless, ..." but not "Umbraco.Headless.Client, ...". Only assemblies the
        /// build manager reports as referenced are checked.
        /// </summary>
        private static bool HasAssembly(string name)
        {
            string startsWith = name + ",";
            return BuildManager.GetReferencedAssemblies().Cast<Assembly>().Any(x => x.FullName.StartsWith(startsWith));
        }

        public static ConfigurationInfo GetConfigurationInfo(UmbracoContext umbracoContext,
            IGlobalSettings globalSettings, IRuntimeState runtimeState)
        {
            if (umbracoContext == null)
            {
                throw new ArgumentNullException(nameof(umbracoContext));
            }

			var workSpaceHelper = new WorkspaceHelper(runtimeState.ApplicationUrl.ToString());
			var currentWorkspace = workSpaceHelper.GetCurrentWorkspace();

            // This is null when the detected environment type has no configured workspace; in a
            // local run the inserted Local entry always matches.
            if (currentWorkspace == null)
            {
                throw new NullReferenceException("No current workspace could be resolved.");
            }

			bool isHeadless = HasAssembly("Umbraco.Headless");

			DateTime expireDate = DateTime.MinValue;
			double trialDaysLeft = 0;
			
			// IsTrial needs only a non-empty string, while the day count needs a successful parse,
			// so an unparsable date gives a trial with 0 days. The count is fractional and turns
			// negative once the date has passed; for example, an expiry 36 hours ahead gives 1.5.
			if (!string.IsNullOrEmpty(workSpaceHelper.Config.TrialExpireDate) && DateTime.TryParse(workSpaceHelper.Config.TrialExpireDate, null,
					DateTimeStyles.RoundtripKind, out expireDate))
			{
				trialDaysLeft = expireDate.Subtract(DateTime.UtcNow).TotalDays;
			}				

			var info = new ConfigurationInfo
			{
				CurrentWorkspace = currentWorkspace.Name,
				CurrentWorkspaceType = currentWorkspace.Type,
				ProjectId = workSpaceHelper.Config.Id.ToString(),
				ProjectName = workSpaceHelper.Config.Name,
				ProjectAlias = workSpaceHelper.Config.Alias,
				ProjectUrl = workSpaceHelper.Config.Url,
				AllowRestoreOptions = workSpaceHelper.AllowRestoreOptions(),
				AllowDeployOptions = workSpaceHelper.AllowDeployOptions(),
				DebugEnabled = umbracoContext.IsDebug,
				IsHeadless = isHeadless,
				IsTrial = !string.IsNullOrEmpty(workSpaceHelper.Config.TrialExpireDate),
				TrialExpireInDays = trialDaysLeft
			};

			// The URL fallback below uses this derived alias, so this step must come first; for
			// example, a project named "My Site" gets the alias "my-site".
			if (string.IsNullOrWhiteSpace(info.ProjectAlias))
            {
                info.ProjectAlias = workSpaceHelper.ProjectNameToAlias(info.ProjectName);
            }

            if (string.IsNullOrWhiteSpace(info.ProjectUrl))
            {
                info.ProjectUrl = "https://www.umbraco.io/project/" + info.ProjectAlias;
            }

            // The lambda only names the action whose route base path is resolved against the
            // current request; it is not invoked. The resulting relative path is appended to every
            // workspace URL to form DeployUrl.
            UrlHelper helper = new UrlHelper(umbracoContext.HttpContext.Request.RequestContext);

            var environmentControllerPath = helper.GetUmbracoApiServiceBaseUrl<EnvironmentController>(
                controller => controller.CompleteSession(null));

            var umbracoPath = globalSettings.Path;

            // Target is the entry after the current one in the helper's order, with Local first;
            // it stays null when the current workspace is last.
            var nextWorkspace = workSpaceHelper.GetNextWorkspace();
            if (nextWorkspace != null)
            {
                info.Target = new WorkspaceInfo
                {
                    Name = nextWorkspace.Name,
                    Url = nextWorkspace.Url,
                    UmbracoUrl = nextWorkspace.Url + umbracoPath,
                    DeployUrl = nextWorkspace.Url + environmentControllerPath,
                    Git = nextWorkspace.Git,
                    Type = nextWorkspace.Type,
                    Current = false
                };
            }

			info.Workspaces = workSpaceHelper.GetWorkspaces().Select(w => new WorkspaceInfo
			{
				Name = w.Name,
				Url = w.Url,
				UmbracoUrl = w.Url + umbracoPath,
				DeployUrl = w.Url + environmentControllerPath,
				Git = w.Git,
				Type = w.Type,
				Current = w.Id == currentWorkspace.Id
			}).ToList();

			// Holds the later workspaces that are not of the current type, plus the upstream-based
			// Baseline when the helper made one.
			info.RestoreWorkspaces = workSpaceHelper.GetRestoreWorkspaces().Select(x => new WorkspaceInfo
			{
				Name = x.Name,
				Url = x.Url,
				UmbracoUrl = x.Url + umbracoPath,
				DeployUrl = x.Url + environmentControllerPath,
				Git = x.Git,
				Type = x.Type,
				Current = x.Id == currentWorkspace.Id
			}).ToList();

            info.IsLocalWorkspace = currentWorkspace.Type == WorkspaceTypes.Local;
            info.PendingRestoreAvailable = workSpaceHelper.IsPendingRestoreAvailable();

            // Only Workspaces loses Local here; Target and RestoreWorkspaces were built earlier
            // and keep it.
            if (isHeadless)
            {
                info.Workspaces.RemoveAll(x => x.Type == WorkspaceTypes.Local);
            }

            return info;
		}

		public bool IsTrial { get; set; }

		public double TrialExpireInDays { get; set; }

        public string CurrentWorkspaceType { get; set; }

        public string CurrentWorkspace { get; set; }

        public WorkspaceInfo Target { get; set; }

        public bool AllowRestoreOptions { get; set; }

        public bool AllowDeployOptions { get; set; }

        public string ProjectName { get; set; }

        public string ProjectId { get; set; }

        public string ProjectAlias { get; set; }

        public string ProjectUrl { get; set; }

        public string UpstreamUrl { get; set; }

        public bool DebugEnabled { get; set; }

        public bool IsLocalWorkspace { get; set; }

        public string CurrentUserType { get; set; }

        public IEnumerable<string> CurrentUserAllowedSections { get; set; }

        public bool PendingRestoreAvailable { get; set; }

        public bool IsHeadless { get; set; }

        public List<WorkspaceInfo> RestoreWorkspaces { get; set; }

        public List<WorkspaceInfo> Workspaces { get; set; }
    }

    public class WorkspaceInfo
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string Url { get; set; }

        public string UmbracoUrl { get; set; }

        public string Git { get; set; }

        public bool Current { get; set; }

        public string DeployUrl { get; set; }
    }
}
