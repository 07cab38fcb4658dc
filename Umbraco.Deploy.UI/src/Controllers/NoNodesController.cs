/*
 * Serves back-office endpoints for a site with no content yet, and its attributes limit them to
 * HTTPS, uncached, local requests that find an empty content cache. CreateDiskReadTrigger writes a
 * disk-read trigger marker through DiskService. CheckMarkers lets the client poll whether the
 * "deploy-on-start" or "deploy-failed" markers are still on disk. NoNodesRestore hands a restore
 * request to the shared Restore logic of UiControllerBase. The controller holds no state of its
 * own, and each action depends only on the disk markers or on the base class.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Umbraco.Core;
using Umbraco.Core.Services;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Security;
using Umbraco.Deploy.Transfer;
using Umbraco.Deploy.Transfer.Queue;
using Umbraco.Deploy.UI.Models;
using Umbraco.Deploy.Work;
using Umbraco.Web.Mvc;
using Umbraco.Web.WebApi;
using Umbraco.Web.WebApi.Filters;
using Umbraco.Core.Cache;
using Umbraco.Core.Composing;

namespace Umbraco.Deploy.UI.Controllers
{
    /// <summary>
    /// API controller used when there is no nodes on this server (for an X-restore)
    /// </summary>
    [PluginController("Deploy")]
    [UmbracoWebApiRequireHttps]
    [DisableBrowserCache]
    [Security.NoContentLocalRequestAuthorize]
    [IsBackOffice]
    public class NoNodesController : UiControllerBase
    {
       
        /// <summary>
        /// Older overload that still takes AppCaches and no transfer queue. The base constructor
        /// takes the permission retriever before the environment extractor, so those two arguments
        /// are passed in a different order from the parameters.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public NoNodesController(
            IRuntimeState runtimeState,
            IEntityService entityService,
            AppCaches appCaches,
            IWorkItemFactory workItemFactory,
            IServiceConnectorFactory serviceConnectorFactory,
            CurrentEnvironment currentEnvironment,
            IExtractEnvironmentInfo environmentInfoExtractor,
            IRetrieveUserPermissions userPermissionsRetriever,
            ITransferEntityService transferEntityService,
            IMemberTypeService memberTypeService,
            IFactory factory)
            : base(
            runtimeState,
            entityService,
            appCaches, 
            workItemFactory,
            serviceConnectorFactory,
            currentEnvironment,
            userPermissionsRetriever,
            environmentInfoExtractor,
            transferEntityService,
            memberTypeService,
            factory)
        {
        }

        /// <summary>
        /// Preferred overload, which drops AppCaches and adds the transfer queue that the base
        /// class receives as its last argument.
        /// </summary>
        public NoNodesController(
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
            : base(
            runtimeState,
            entityService,
            workItemFactory,
            serviceConnectorFactory,
            currentCurrnetEnvironment,
            userPermissionsRetriever,
            environmentInfoExtractor,
            transferEntityService,
            memberTypeService,
            factory,
            transferQueue)
        {
        }

        /// <summary>
        /// Signalizes that the site should be started after xcopy
        /// </summary>
        [HttpPost]
        public IHttpActionResult CreateDiskReadTrigger()
        {
            // The only side effect is this marker write, and the response that follows has no
            // body.
            DiskService.WriteDiskReadTriggerMarker("NoNodesController");

            return Ok();
        }

        [HttpGet]
        public IHttpActionResult CheckMarkers()
        {
            // Success needs both markers to be absent, so a deploy that is still pending or one
            // that has failed blocks the 200.
            if (DiskService.MarkerExists("deploy-on-start") == false && DiskService.MarkerExists("deploy-failed") == false)
            {
                return Ok();
            }

            // 417 tells the polling client that a "deploy-on-start" or "deploy-failed" marker is
            // still present.
            return StatusCode(HttpStatusCode.ExpectationFailed);
        }

        [HttpPost]
        public HttpResponseMessage NoNodesRestore(RestoreModel model)
        {
            // The response message comes straight from the base Restore, so the status and body
            // are decided there.
            return Restore(model);
        }
    }
}
