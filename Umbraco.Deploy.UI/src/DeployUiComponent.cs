/*
 * Hooks the deploy UI into back-office startup: Initialize starts the tree integration and
 * subscribes a handler to server-variable parsing. On each parse the handler requires a current
 * HTTP context, publishes the deploy client configuration under the "deploy" key, and writes two
 * API base URLs into the existing "umbracoUrls" dictionary so client scripts can reach the deploy
 * controllers.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Deploy.Configuration.UI;
using Umbraco.Deploy.UI.Controllers;
using Umbraco.Deploy.UI.Tree;
using Umbraco.Web;
using Umbraco.Web.JavaScript;

namespace Umbraco.Deploy.UI
{
    public sealed class DeployUiComponent : IComponent
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly TreeIntegration _treeIntegration;
        private readonly IClientConfigurationInfoFactory _clientConfigurationInfoFactory;

        public DeployUiComponent(IHttpContextAccessor httpContextAccessor, TreeIntegration treeIntegration, IClientConfigurationInfoFactory clientConfigurationInfoFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _treeIntegration = treeIntegration;
            _clientConfigurationInfoFactory = clientConfigurationInfoFactory;
        }

        public void Initialize()
        {
            _treeIntegration.Start();
            ServerVariablesParser.Parsing += ServerVariablesParserOnParsing();
        }

        /// <summary>
        /// Returns a new handler that closes over the injected fields; the event sender is ignored.
        /// </summary>
        private EventHandler<Dictionary<string, object>> ServerVariablesParserOnParsing()
        {
            return (_, dictionary) =>
            {
                var httpContext = _httpContextAccessor.HttpContext;
                if (httpContext == null) throw new InvalidOperationException("Cannot get current HttpContext");

                // register deploy client configuration settings
                dictionary.Add("deploy", _clientConfigurationInfoFactory.GetConfigurationInfo().ToDictionary());

                var urlHelper = new UrlHelper(httpContext.Request.RequestContext);
                // The lambda selects an action from which the helper derives that API controller's
                // base URL.
                var deployUiBaseUrl = urlHelper.GetUmbracoApiServiceBaseUrl<UiController>(controller => controller.GetQueue());
                var deployManagementUiBaseUrl = urlHelper.GetUmbracoApiServiceBaseUrl<Umbraco.Deploy.Controllers.DeployManagementDashboardController>(controller => controller.GetDashboard());

                // The indexer throws KeyNotFoundException if "umbracoUrls" is absent; the null
                // check catches a value that is null or not a Dictionary<string, object>.
                var umbracoURls = dictionary["umbracoUrls"] as Dictionary<string, object>;
                if (umbracoURls == null) throw new NullReferenceException("'umbracoUrls' was not found in ServerVariables dictionary.");

                umbracoURls["deployUiBaseUrl"] = deployUiBaseUrl;
                umbracoURls["deployManagementUiBaseUrl"] = deployManagementUiBaseUrl;
            };
        }

        public void Terminate()
        { }
    }
}
