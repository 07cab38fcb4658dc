/*
 * Exposes a POST action that queues a background DiskReadTask for the given id and returns at
 * once. It does not wait for the task to run. Each call checks the id and the licence, builds the
 * task from the disk service and the state and artifact directories, and hands it to the shared
 * runner. The response carries a new task Guid and whether the runner accepted the task. The
 * JsonOnlyConfiguration attribute makes every response JSON.
 */
using System;
using System.Web;
using System.Web.Http;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Web.Scheduling;
using Umbraco.Web.WebApi;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Work.BackgroundTasks;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Exceptions;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using Umbraco.Deploy.Serialization;
using System.ComponentModel.DataAnnotations;
using Umbraco.Deploy.Authentication;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Controllers
{
    [JsonOnlyConfiguration]
    public abstract class ExtractControllerBase : UmbracoApiController
    {
        private readonly IDiskEntityService _diskService;
        private readonly ILicensing _licensing;
        private readonly BackgroundTaskRunner<DiskReadTask> _runner;

        /// <summary>
        /// Only diskService is null-checked. The factory is used once here to resolve ILicensing
        /// and is not kept.
        /// </summary>
        protected ExtractControllerBase(IDiskEntityService diskService, IFactory factory, BackgroundTaskRunner<DiskReadTask> runner)
        {
            if (diskService == null) throw new ArgumentNullException("diskService");
            _diskService = diskService;
            _licensing = factory.GetInstance<ILicensing>();
            _runner = runner;
        }

        /// <summary>
        /// Extracts the artifact corresponding to the id given as parameter.
        /// Attribute[HttpPost] means it will not match methods that start with Get.
        /// </summary>
        /// <param name="id">The current application config id.</param>
        /// <returns></returns>
        [HttpPost]
        public virtual TriggerResult Start(string id)
        {
            // An empty or whitespace id is rejected before any licence check or task creation.
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("id cannot be null", "id");

            // Runs before the task is created, so no work is queued until the licence has been
            // validated.
            _licensing.ValidateWithStatus();

            var stateDir = DiskService.GetStateDirectory();
            var artifactDir = DiskService.GetArtifactDirectory();
            var taskId = Guid.NewGuid();
            // The result of TryAdd goes straight back to the caller. A rejected task still gets
            // its TaskId, but TaskStarted is false.
            var added = _runner.TryAdd(new DiskReadTask(taskId, _diskService, stateDir, artifactDir, id));
            return new TriggerResult(taskId, added);
        }

        /// <summary>
        /// The response body: the id of the generated task and whether the runner accepted it.
        /// </summary>
        public class TriggerResult
        {
            public TriggerResult(Guid taskId, bool added)
            {
                TaskId = taskId;
                TaskStarted = added;
            }
            public Guid TaskId { get; }
            public bool TaskStarted { get; set; }
        }

    }
}
