/*
 * This messaging implementation only writes debug log lines. Initialize stores environment and
 * project identity from the environment info and cloud config. It then subscribes handlers to
 * static events: disk files deleted and written, disk triggered, work task failed and completed,
 * remote failed and completed, and cloud user updated. Each handler logs its own name and ignores
 * its arguments. Because the events are static, every call to Initialize adds the handlers again,
 * and each event then logs once per subscription.
 */
namespace Umbraco.Deploy.Cloud.Messaging
{
    using System;
    using Umbraco.Core.Logging;
    using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
    using Umbraco.Deploy.Disk;
    using Umbraco.Deploy.Environments;
    using Umbraco.Deploy.Events;
    using Umbraco.Deploy.Work;

    internal class DebugMessagingService : IMessagingService
    {
        private readonly ILogger _logger;

        /// <summary>
        /// These identity values are filled by Initialize; the handlers shown do not read them.
        /// </summary>
        private string _environmentId;
        private string _environmentName;
        private string _projectName;
        private Guid _projectId;

        public DebugMessagingService(ILogger logger) => _logger = logger;

        public void Initialize(ICurrentEnvironmentInfo currentEnvironmentInfo, IDeployCloudConfig deployCloudConfig)
        {
            _environmentId = currentEnvironmentInfo.Id;
            _environmentId = currentEnvironmentInfo.Id;
            _environmentName = currentEnvironmentInfo.Name;
            _projectName = deployCloudConfig.Name;
            _projectId = deployCloudConfig.Id;

            DiskService.FilesDeleted += OnDelete;
            DiskService.FilesWritten += OnWrite;
            DiskService.Triggered += OnDiskReadCompleted;

            WorkTask.TaskFailed += OnTaskFailed;

            CurrentEnvironment.RemoteFailed += OnRemoteFail;
            CurrentEnvironment.RemoteCompleted += OnRemoteComplete;
            WorkTask.TaskCompleted += OnTaskCompleted;

            // User updates reuse OnWrite, so they appear in the log as OnWrite.
            Initializing.CloudUsersInitializer.UserUpdated += OnWrite;
        }

        private void OnTaskCompleted(object sender, TaskEventArgs taskCompletedEventArgs)
        {
            _logger.Debug<DebugMessagingService>($"OnTaskCompleted");
        }

        private void OnRemoteComplete(object sender, CompleteInfos completeInfos)
        {
            _logger.Debug<DebugMessagingService>($"OnRemoteComplete");
        }

        private void OnRemoteFail(object sender, FailInfos failInfos)
        {
            _logger.Debug<DebugMessagingService>($"OnRemoteFail");
        }

        private void OnTaskFailed(object sender, TaskEventArgs taskFailedEventArgs)
        {
            _logger.Debug<DebugMessagingService>($"OnTaskFailed");
        }

        private void OnDiskReadCompleted(object sender, DiskTriggeredEventArgs diskTriggeredEventArgs)
        {
            _logger.Debug<DebugMessagingService>($"OnDiskReadCompleted");
        }

        private void OnWrite(object sender, DiskFilesEventArgs diskFilesEventArgs)
        {
            _logger.Debug<DebugMessagingService>($"OnWrite");
        }

        private void OnDelete(object sender, DiskFilesEventArgs diskFilesEventArgs)
        {
            _logger.Debug<DebugMessagingService>($"OnDelete");
        }
    }
}
