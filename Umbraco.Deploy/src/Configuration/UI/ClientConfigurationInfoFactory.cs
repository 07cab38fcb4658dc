/*
 * Builds the client configuration for the current request from the workspace service, the Umbraco
 * context and global settings. It first requires both contexts and a resolvable current workspace,
 * then fills in the flags. It then maps the next workspace, the full list and the restore list
 * into WorkspaceInfo objects. Each entry gets two URLs: one from the Umbraco path and one from the
 * environment controller's API base path.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Extensions;
using Umbraco.Web;

namespace Umbraco.Deploy.Configuration.UI
{
    public class ClientConfigurationInfoFactory : IClientConfigurationInfoFactory<ClientConfigurationInfo>
    {
        private readonly IWorkspaces _workspaces;
        private readonly IUmbracoContextAccessor _umbracoContextAccessor;
        private readonly IGlobalSettings _globalSettings;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ClientConfigurationInfoFactory(IWorkspaces workspaces, IUmbracoContextAccessor umbracoContextAccessor, IGlobalSettings globalSettings, IHttpContextAccessor httpContextAccessor)
        {
            _workspaces = workspaces;
            _umbracoContextAccessor = umbracoContextAccessor;
            _globalSettings = globalSettings;
            _httpContextAccessor = httpContextAccessor;
        }

        public ClientConfigurationInfo GetConfigurationInfo()
        {
            // Both contexts are checked first because IsDebug and the request context are
            // dereferenced below.
            if (_umbracoContextAccessor.UmbracoContext == null) throw new InvalidOperationException("UmbracoContext cannot be accessed");
            if (_httpContextAccessor.HttpContext == null) throw new InvalidOperationException("HttpContext cannot be accessed");

            var currentWorkspace = _workspaces.GetCurrentWorkspace();

            // With DeployWorkspaces this only happens when the current type is neither local nor a
            // configured type.
            if (currentWorkspace == null)
            {
                throw new NullReferenceException("No current workspace could be resolved.");
            }

            var info = new ClientConfigurationInfo
            {
                CurrentWorkspace = currentWorkspace.Name,
                CurrentWorkspaceType = currentWorkspace.Type,
                AllowRestoreOptions = _workspaces.AllowRestoreOptions(),
                AllowDeployOptions = _workspaces.AllowDeployOptions(),
                DebugEnabled = _umbracoContextAccessor.UmbracoContext.IsDebug,
            };

            var urlHelper = new UrlHelper(_httpContextAccessor.HttpContext.Request.RequestContext);
            // The CompleteSession expression only picks the EnvironmentController action for
            // building the API base path, which is why null is passed as its argument.
            var controllerPath = urlHelper.GetUmbracoApiServiceBaseUrl<EnvironmentController>(controller => controller.CompleteSession(null));

            var nextWorkspace = _workspaces.GetNextWorkspace();
            var umbracoPath = _globalSettings.Path;
            // Target stays null when the current workspace is the last one.
            if (nextWorkspace != null)
            {
                info.Target = new WorkspaceInfo
                {
                    Name = nextWorkspace.Name,
                    Url = nextWorkspace.Url,
                    UmbracoUrl = nextWorkspace.CreateWorkspaceUrl(umbracoPath),
                    DeployUrl = nextWorkspace.CreateWorkspaceUrl(controllerPath),
                    Git = nextWorkspace.Git,
                    Type = nextWorkspace.Type,
                    Current = false
                };
            }

            // Current is decided by Id. The local workspace's Id is never set, so it is
            // Guid.Empty, as is the Id of any configured workspace whose id attribute failed to
            // parse.
            info.Workspaces = _workspaces.GetWorkspaces().Select(w => new WorkspaceInfo
            {
                Name = w.Name,
                Url = w.Url,
                UmbracoUrl = w.CreateWorkspaceUrl(umbracoPath),
                DeployUrl = w.CreateWorkspaceUrl(controllerPath),
                Git = w.Git,
                Type = w.Type,
                Current = w.Id == currentWorkspace.Id

            }).ToList();

            // Uses the same mapping as the full list. GetRestoreWorkspaces already leaves out
            // workspaces of the current type.
            info.RestoreWorkspaces = _workspaces.GetRestoreWorkspaces().Select(w => new WorkspaceInfo
            {
                Name = w.Name,
                Url = w.Url,
                UmbracoUrl = w.CreateWorkspaceUrl(umbracoPath),
                DeployUrl = w.CreateWorkspaceUrl(controllerPath),
                Git = w.Git,
                Type = w.Type,
                Current = w.Id == currentWorkspace.Id

            }).ToList();

            info.IsLocalWorkspace = currentWorkspace.Type == DeployWorkspaces.LocalWorkspaceType;

            return info;
        }

        /// <summary>
        /// The non-generic interface member forwards to the typed method.
        /// </summary>
        object IClientConfigurationInfoFactory.GetConfigurationInfo()
            => GetConfigurationInfo();
    }
}
