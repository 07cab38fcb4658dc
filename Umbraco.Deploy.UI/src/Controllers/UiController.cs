/*
 * Hosts the Deploy back-office API endpoints inherited from UiControllerBase. The class adds no
 * actions of its own and only passes its constructor dependencies to the base. Its attributes
 * restrict calls to authenticated back-office users over HTTPS, apply the user timeout filter,
 * turn off browser caching and place the routes under the Deploy plugin area.
 */
using System;
using Umbraco.Core;
using Umbraco.Core.Cache;
using Umbraco.Core.Composing;
using Umbraco.Core.Services;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Security;
using Umbraco.Deploy.Transfer;
using Umbraco.Deploy.Transfer.Queue;
using Umbraco.Deploy.Work;
using Umbraco.Web.WebApi;
using Umbraco.Web.WebApi.Filters;

namespace Umbraco.Deploy.UI.Controllers
{
    /// <summary>
    /// Provides api methods for the client-side infrastructure.
    /// </summary>
    [IsBackOffice]
    [UmbracoUserTimeoutFilter]
    [Umbraco.Web.WebApi.UmbracoAuthorize]
    [Umbraco.Web.WebApi.Filters.DisableBrowserCache]
    [UmbracoWebApiRequireHttps]
    [Umbraco.Web.Mvc.PluginController("Deploy")]
    public class UiController : UiControllerBase
    {
        /// <summary>
        /// This older signature takes AppCaches and no transfer queue. The base call passes the
        /// permissions retriever before the environment info extractor, the reverse of the
        /// parameter order, so keep that order when editing.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public UiController(
            IRuntimeState runtimeState,
            IEntityService entityService,
            AppCaches appCaches,
            IWorkItemFactory workItemFactory,
            IServiceConnectorFactory serviceConnectorFactory,
            CurrentEnvironment currentCurrnetEnvironment,
            IExtractEnvironmentInfo environmentInfoExtractor,
            IRetrieveUserPermissions userPermissionsRetriever,
            ITransferEntityService transferEntityService,
            IMemberTypeService memberTypeService,
            IFactory factory)
            : base(runtimeState, entityService, appCaches, workItemFactory, serviceConnectorFactory, currentCurrnetEnvironment, userPermissionsRetriever, environmentInfoExtractor, transferEntityService, memberTypeService, factory)
        {
        }

        /// <summary>
        /// In the current signature AppCaches is dropped and the transfer queue comes last. The
        /// retriever and extractor are again swapped relative to the parameter list.
        /// </summary>
        public UiController(
            IRuntimeState runtimeState,
            IEntityService entityService,
            IWorkItemFactory workItemFactory,
            IServiceConnectorFactory serviceConnectorFactory,
            CurrentEnvironment currentCurrnetEnvironment,
            IExtractEnvironmentInfo environmentInfoExtractor,
            IRetrieveUserPermissions userPermissionsRetriever,
            ITransferEntityService transferEntityService,
            IMemberTypeService memberTypeService,
            IFactory factory,
            ITransferQueue transferQueue)
            : base(runtimeState, entityService, workItemFactory, serviceConnectorFactory, currentCurrnetEnvironment, userPermissionsRetriever, environmentInfoExtractor, transferEntityService, memberTypeService, factory, transferQueue)
        {
        }
    }
}
