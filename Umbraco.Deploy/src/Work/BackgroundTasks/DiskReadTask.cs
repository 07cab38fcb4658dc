/*
 * Wraps one disk read as an asynchronous background task. The constructor captures the id, the
 * disk service, the state path, the artifact path and the event trigger, and RunAsync hands them
 * unchanged to ProcessDiskReadAsync. IsAsync returns true and the synchronous Run throws, so
 * RunAsync is the only working entry point.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Web.Scheduling;
using Umbraco.Deploy.Persistence;

namespace Umbraco.Deploy.Work.BackgroundTasks
{
    public class DiskReadTask : IBackgroundTask
    {
        private readonly Guid _id;
        private readonly IDiskEntityService _diskService;
        private readonly string _statePath;
        private readonly string _artifactPath;
        private readonly string _eventTrigger;

        public DiskReadTask(Guid id, IDiskEntityService diskService, string statePath, string artifactPath, string eventTrigger)
        {
            _id = id;
            _diskService = diskService;
            _statePath = statePath;
            _artifactPath = artifactPath;
            _eventTrigger = eventTrigger;
        }

        public void Run()
        {
            throw new NotSupportedException("This task only runs as async");
        }

        public async Task RunAsync(CancellationToken token)
        {

            await _diskService.ProcessDiskReadAsync(_id, _statePath, _artifactPath, _eventTrigger);
        }

        public bool IsAsync => true;

        /// <summary>
        /// Nothing to release, because the task holds no disposable state of its own.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
