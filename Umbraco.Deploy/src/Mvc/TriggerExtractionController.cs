/*
 * Accepts an authenticated POST naming a trigger and queues a disk read of deploy state and
 * artifacts on a background runner, answering 204 No Content without waiting for it. The
 * directories are resolved on the request thread, then passed with the disk service and the
 * trigger into a private task whose run blocks on the async disk read. Failures in the background
 * are only logged, so the caller never sees them.
 */
using System;
using System.Net;
using System.Web.Mvc;
using Umbraco.Core.Logging;
using Umbraco.Core.Services;
using Umbraco.Deploy.Authentication;
using Umbraco.Deploy.Disk;
using Umbraco.Web.Scheduling;
using Umbraco.Web.WebApi;

namespace Umbraco.Deploy.Mvc
{
    public class TriggerExtractionController : UmbracoApiController
    {
        private readonly IDiskEntityService _diskService;

        /// <inheritdoc />
        public TriggerExtractionController(
            IDiskEntityService diskService)
        {
            _diskService = diskService;
        }

        [BearerTokenAuthorize]
        [HttpPost]
        public ActionResult Index(string trigger)
        {
            // A null trigger fails the request; an empty string is passed through.
            if (trigger == null) throw new ArgumentNullException("trigger");

            var statePath = DiskService.GetStateDirectory();
            var artifactPath = DiskService.GetArtifactDirectory();
            // Errors thrown by the queued task are routed here and logged, not returned in the
            // HTTP response.
            var exceptionHandler = new System.Action<BackgroundTaskRunner<IBackgroundTask>, TaskEventArgs<IBackgroundTask>>((sender, args) => Logger.Error<TriggerExtractionController>(args.Exception, "An error happened while running the disk extraction in background thread"));
            // The runner is not kept alive, so it stops on its own once the queued read has run.
            var runner = new BackgroundTaskRunner<IBackgroundTask>(new BackgroundTaskRunnerOptions(), Logger);
            runner.TaskError += (sender, args) => exceptionHandler(sender, args);
            runner.Add(new DiskReadTask(_diskService, statePath, artifactPath, trigger));
            runner.StartUp();

            return new HttpStatusCodeResult(HttpStatusCode.NoContent);
        }

        private class DiskReadTask : IBackgroundTask
        {
            private readonly IDiskEntityService _diskService;
            private readonly string _statePath;
            private readonly string _artifactPath;
            private readonly string _eventTrigger;

            public DiskReadTask(IDiskEntityService diskService, string statePath, string artifactPath, string eventTrigger)
            {
                _diskService = diskService;
                _statePath = statePath;
                _artifactPath = artifactPath;
                _eventTrigger = eventTrigger;
            }

            public void Run()
            {
                // Each run gets a fresh Guid and waits synchronously on the async read, holding
                // the runner's thread until it finishes.
                _diskService.ProcessDiskReadAsync(Guid.NewGuid(), _statePath, _artifactPath, _eventTrigger).GetAwaiter().GetResult();
            }

            public async System.Threading.Tasks.Task RunAsync(System.Threading.CancellationToken token)
            {
                await System.Threading.Tasks.Task.Run(() => Run(), token);
            }

            public bool IsAsync
            {
                get { return false; }
            }

            /// <summary>
            /// Holds nothing to release; the disk service is not disposed here.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
