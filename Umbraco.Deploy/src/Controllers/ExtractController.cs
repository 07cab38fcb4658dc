using System;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Web.Scheduling;
using Umbraco.Web.WebApi;
using Umbraco.Deploy.Authentication;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Serialization;
using Umbraco.Deploy.Work.BackgroundTasks;

namespace Umbraco.Deploy.Controllers
{
    /// <summary>
    /// Routed under the UmbracoDeploy plugin area. The override adds bearer-token authorization on
    /// top of the base action and changes nothing else.
    /// </summary>
    [Web.Mvc.PluginController("UmbracoDeploy")]
    public class ExtractController : ExtractControllerBase
    {
        // Ctor so we can use IoC
        public ExtractController(IDiskEntityService diskService, IFactory factory, BackgroundTaskRunner<DiskReadTask> runner)
            : base(diskService, factory, runner)
        {

        }

        /// <summary>
        /// Extracts the artifact corresponding to the id given as parameter.
        /// Attribute[HttpPost] means it will not match methods that start with Get.
        /// </summary>
        /// <param name="id">The current application config id.</param>
        /// <returns>A TriggerResult.</returns>
        [BearerTokenAuthorize]
        public override TriggerResult Start(string id)
        {
            // Id validation, licence checking and queueing all stay in the base class, so this
            // override only adds the authorization attribute.
            return base.Start(id);
        }
    }
}
