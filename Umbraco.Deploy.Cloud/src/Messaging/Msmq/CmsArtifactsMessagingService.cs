/*
 * Turns Deploy and Umbraco events into outgoing bus messages and debug log entries. Initialize
 * stores the environment and project details, derives the site and git repository paths, and then
 * subscribes instance handlers to static events. Disk write, disk delete and user update events
 * become copy-and-commit or remove-and-commit requests, sent synchronously. Email events become
 * invite requests. Task outcome events and remote completion or failure events skip session work
 * items; for other items they only produce debug log entries through LogResult. The handlers and
 * send methods read fields set by Initialize, so Initialize must run first.
 */
namespace Umbraco.Deploy.Cloud.Messaging.Msmq
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Umbraco.Core;
    using Umbraco.Core.Events;
    using Umbraco.Core.Logging;
    using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
    using Umbraco.Deploy.Cloud.Initializing;
    using Umbraco.Deploy.Configuration;
    using Umbraco.Deploy.Disk;
    using Umbraco.Deploy.Environments;
    using Umbraco.Deploy.Events;
    using Umbraco.Deploy.Exceptions;
    using Umbraco.Deploy.Mvc;
    using Umbraco.Deploy.Work;
    using Umbraco.Deploy.Work.WorkItems;
    using Rebus.Bus;
    using Concorde.Messaging.Contracts.Messages;

    internal class CmsArtifactsMessagingService : IMessagingService
    {
        /// <summary>
        /// Full type name of SessionWorkItem, set once by the static constructor. Each outcome
        /// handler compares the event's WorkItemType string to it and returns early on a match.
        /// </summary>
        private static readonly string SessionWorkItemType;

        private readonly ILogger _logger;
        private readonly IBus _bus;
        private IEnumerable<IWorkspace> _environments;
        private string _environmentId;
        private string _environmentName;
        private string _projectName;
        private Guid _projectId;
        private string _baseDirectory;
        private string _baseGitRepositoryPath;

        /// <summary>
        /// Full names, from Type.ToString(), of the exception types that GetResult reports as
        /// "Warning" rather than "Failed". Matching is by exact string.
        /// </summary>
        private static readonly HashSet<string> WarnExceptions = new HashSet<string>(new[] { typeof(RestoreSchemaMismatchException), typeof(DeploySchemaMismatchException), typeof(MergeConflictException), typeof(EnvironmentBusyException) }.Select(x => x.ToString()));

        static CmsArtifactsMessagingService()
        {
            SessionWorkItemType = typeof(SessionWorkItem).ToString();
        }

        public CmsArtifactsMessagingService(ILogger logger, IBus bus)
        {
            _logger = logger;
            _bus = bus;
        }

        public void Initialize(ICurrentEnvironmentInfo currentEnvironmentInfo, IDeployCloudConfig deployCloudConfig)
        {
            // A non-empty _environmentId marks the service as initialised. Returning here stops
            // the handlers from being subscribed a second time, which would make each event send
            // its message twice. An Id that is null or empty does not set this marker.
            if (!string.IsNullOrEmpty(_environmentId))
            {
                _logger.Warn<CmsArtifactsMessagingService>("CmsArtifactsMessagingService could NOT be initialized again, because it is already initialized.");
                return;
            }

            _environmentId = currentEnvironmentInfo.Id;
            _environmentName = currentEnvironmentInfo.Name;
            // Workspaces are kept for GetRemoteName, which matches remote URLs against each
            // workspace Url.
            _environments = deployCloudConfig.Workspaces;
            _projectName = deployCloudConfig.Name;
            _projectId = deployCloudConfig.Id;

            _baseDirectory = PathExtensions.GetRootDirectory(AppDomain.CurrentDomain); // Umbraco principle dir path
            // Every "wwwroot" in the root path is replaced by "repository" and trailing
            // backslashes are trimmed, so C:\site\wwwroot\ becomes C:\site\repository. A path
            // without "wwwroot" only loses its trailing backslashes.
            _baseGitRepositoryPath = _baseDirectory.Replace("wwwroot", "repository").TrimEnd('\\');

            // User updates are routed to OnWrite as well, so they also produce copy-and-commit
            // requests.
            DiskService.FilesDeleted += OnDelete;
            DiskService.FilesWritten += OnWrite;
            WorkTask.TaskFailed += OnTaskFailed;
            CurrentEnvironment.RemoteFailed += OnRemoteFail;
            CurrentEnvironment.RemoteCompleted += OnRemoteComplete;
            WorkTask.TaskCompleted += OnTaskCompleted;
            CloudUsersInitializer.UserUpdated += OnWrite;
            EmailSender.SendEmail += OnSendEmail;
        }

        public void OnDelete(object sender, DiskFilesEventArgs args)
        {
            // Materialised once so the count and the first element can be read without enumerating
            // References again. No references means nothing is sent.
            var filesToBeDeleted = args.References.ToList();
            if (filesToBeDeleted.Count == 0)
            {
                return;
            }
            // Only the first reference is named; the multi-item text counts the others.
            var message = filesToBeDeleted.Count > 1
                ? string.Format("Removing {0} '{1}' along with {2} other items", filesToBeDeleted[0].Type, filesToBeDeleted[0].Name, filesToBeDeleted.Count - 1)
                : "Removing " + filesToBeDeleted[0].Type + " '" + filesToBeDeleted[0].Name + "'";
            // The file paths of all references go into a single request, so deleting several items
            // produces one commit.
            var filePaths = filesToBeDeleted.SelectMany(x => x.Files).ToList();

            // Each event gets a fresh correlation id, which also appears in the debug entry
            // written by SendRemoveAndCommitRequest.
            SendRemoveAndCommitRequest(Guid.NewGuid(), filePaths, message, args.UserEmail, args.UserName);
        }

        public void OnWrite(object sender, DiskFilesEventArgs args)
        {
            var filesToBeAdded = args.References.ToList();
            if (filesToBeAdded.Count == 0)
            {
                return;
            }
            // Three references whose first has Type T and Name N give "Adding T 'N' along with 2
            // other items". A single reference gives "Adding T 'N'".
            var message = filesToBeAdded.Count > 1
                ? string.Format("Adding {0} '{1}' along with {2} other items", filesToBeAdded[0].Type, filesToBeAdded[0].Name, filesToBeAdded.Count - 1)
                : "Adding " + filesToBeAdded[0].Type + " '" + filesToBeAdded[0].Name + "'";
            var filePaths = filesToBeAdded.SelectMany(x => x.Files).ToList();

            // The commit identity comes from the user email and user name carried by the event.
            SendCopyAndCommitRequest(Guid.NewGuid(), filePaths, message, args.UserEmail, args.UserName);
        }

        public void OnSendEmail(object sender, SendEmailEventArgs e)
        {
            _logger.Debug<CmsArtifactsMessagingService>($"Request to send an email via the messaging bus");

            // Recipients are joined into one comma-separated string, and the sender's display name
            // and address become FromName and ReplyToEmail. WebsiteIdentifier is the environment
            // Id stored by Initialize.
            var sendEditorInviteRequest = new SendEditorInviteRequest()
            {
                CorrelationId = Guid.NewGuid().ToString(),
                WebsiteIdentifier = _environmentId,
                EmailSubject = e.Message.Subject,
                EmailBody = e.Message.Body,
                EmailRecipient = string.Join(",", e.Message.To),
                FromName = e.Message.From.DisplayName,
                ReplyToEmail = e.Message.From.Address
            };

            // Uses the task-returning Send, whereas the file requests go through SyncBus. Routing
            // sends this type to the queue mapped in RegisterRebusWithMsmq.
            _bus.Send(sendEditorInviteRequest);
            _logger.Debug<CmsArtifactsMessagingService>($"Requested to send an email to {string.Join(",", e.Message.To)} with subject {e.Message.Subject} via the messaging bus");
        }

        /// <summary>
        /// Builds the copy request from the paths derived in Initialize. WebsiteName carries the
        /// environment Id, not the environment name, and ExtendedMessage is always empty.
        /// </summary>
        public void SendCopyAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName)
        {
            var fileCommitMessage = new CopyAndCommitFilesWithIdentifierRequest()
            {
                CorrelationId = correlationId.ToString(),
                CommitMessage = commitMessage,
                UserEmail = userEmail,
                UserName = userName,
                ExtendedMessage = string.Empty,
                FilePaths = files,
                WebsiteName = _environmentId,
                WebsiteRootPath = _baseDirectory,
                GitRepositoryPath = _baseGitRepositoryPath
            };

            // SyncBus.Send blocks the caller until the send completes, so a send failure is thrown
            // back into the code that raised the disk event.
            _bus.Advanced.SyncBus.Send(fileCommitMessage);
            _logger.Debug<CmsArtifactsMessagingService>(
                $"Requesting that the following files are copied and committed to the git repository: {string.Join(", ", files)}\nWith correlation id: {correlationId}");
        }

        /// <summary>
        /// Has the same fields as the copy request except ExtendedMessage, and is sent the same
        /// synchronous way.
        /// </summary>
        public void SendRemoveAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName)
        {
            var fileRemovalMessage = new RemoveAndCommitFilesWithIdentifierRequest()
            {
                CorrelationId = correlationId.ToString(),
                CommitMessage = commitMessage,
                UserEmail = userEmail,
                UserName = userName,
                FilePaths = files,
                WebsiteName = _environmentId,
                WebsiteRootPath = _baseDirectory,
                GitRepositoryPath = _baseGitRepositoryPath
            };

            _bus.Advanced.SyncBus.Send(fileRemovalMessage);
            _logger.Debug<CmsArtifactsMessagingService>(
                $"Requesting the removal of the following files: {string.Join(", ", files)}\nWith correlation id: {correlationId}");
        }

        public void OnTaskFailed(object sender, TaskEventArgs args)
        {
            _logger.Debug<CmsArtifactsMessagingService>("TaskFailed was hit.");

            if (SessionWorkItemType == args.WorkItemType)
            {
                _logger.Debug<CmsArtifactsMessagingService>("WorkItemType is SessionWorkItemType - returning.");
                return;
            }

            // There are three outcomes. A RemoteApiException carries the remote side's error model
            // and is attributed to the remote environment. Any other exception is wrapped locally
            // and attributed to this environment. No exception leaves both values null, so the
            // entry shows empty values.
            ExceptionModel exception = null;
            string exceptionEnviroment = null;
            if (args.WorkItem.Exception != null)
            {
                var remoteException = args.WorkItem.Exception as RemoteApiException;
                if (remoteException != null)
                {
                    exception = remoteException.Error;
                    // GetRemoteName returns null when the item is not a deploy or restore item or
                    // has no remote URL, and then the local name is used. An unmatched URL yields
                    // "error".
                    exceptionEnviroment = GetRemoteName(args.WorkItem) ?? _environmentName;
                }
                else
                {
                    exception = ExceptionModel.Create(args.WorkItem.Exception);
                    exceptionEnviroment = _environmentName;
                }
            }

            // Reports against the local environment name; OnRemoteFail reports the work item's own
            // environment instead.
            LogResult(args.WorkItem.Id.ToString(), "TaskFailed", _environmentId, _projectId, _projectName, _environmentName, args.WorkItemType, exception?.ExceptionType, exceptionEnviroment);
        }

        public void OnRemoteFail(object sender, FailInfos infos)
        {
            _logger.Debug<CmsArtifactsMessagingService>("OnAbortFromRemote was hit.");

            if (SessionWorkItemType == infos.WorkItemType)
            {
                _logger.Debug<CmsArtifactsMessagingService>("WorkItemType is SessionWorkItemType - returning.");
                return;
            }

            // Falls back to the local environment name when the remote did not say where the
            // exception was thrown.
            var exceptionEnvironment = infos.ExceptionEnvironment ?? _environmentName;

            LogResult(infos.WorkId.ToString(), "AbortFromRemote", _environmentId, _projectId, _projectName, infos.WorkItemEnvironment, infos.WorkItemType, infos.Exception?.ExceptionType, exceptionEnvironment);
        }

        public void OnTaskCompleted(object sender, TaskEventArgs args)
        {
            _logger.Debug<CmsArtifactsMessagingService>("OnTaskCompleted was hit.");

            if (SessionWorkItemType == args.WorkItemType)
            {
                _logger.Debug<CmsArtifactsMessagingService>("WorkItemType is SessionWorkItemType - returning.");
                return;
            }

            // An errored work item gets no "TaskCompleted" entry, even though this completion
            // event fired.
            if (args.WorkItem.Status == WorkStatus.Errored)
            {
                return;
            }

            LogResult(args.WorkItem.Id.ToString(), "TaskCompleted", _environmentId, _projectId, _projectName, _environmentName, args.WorkItemType, "<none>", "");
        }

        public void OnRemoteComplete(object sender, CompleteInfos infos)
        {
            _logger.Debug<CmsArtifactsMessagingService>("OnCompleteFromRemote was hit.");

            if (SessionWorkItemType == infos.WorkItemType)
            {
                _logger.Debug<CmsArtifactsMessagingService>("WorkItemType is SessionWorkItemType - returning.");
                return;
            }

            LogResult(infos.WorkId.ToString(), "CompleteFromRemote", _environmentId, _projectId, _projectName, infos.WorkItemEnvironment, infos.WorkItemType, "<none>", "");
        }

        /// <summary>
        /// Null, or any name not in WarnExceptions, yields "Failed". For example, the full name of
        /// MergeConflictException yields "Warning".
        /// </summary>
        private static string GetResult(string exceptionType)
        {
            return WarnExceptions.Contains(exceptionType) ? "Warning" : "Failed";
        }

        /// <summary>
        /// Only writes a debug log entry; nothing is sent on the bus. The parameter order differs
        /// from the placeholder order: projectName fills {2}, projectId {3}, environmentName {4}
        /// and correlationId {5}.
        /// </summary>
        private void LogResult(string correlationId, string reporting, string websiteName, Guid projectId, string projectName, string environmentName, string workItemType, string exceptionType, string exceptionEnvironmentName)
        {
            _logger.Debug<CmsArtifactsMessagingService>(string.Format(@"Reporting {0}:
                WebSite:   {1}
                Project:   {2} ({3})
                Reporting: {4}
                Work Id:   {5}
                Work Type: {6}
                Exception: {7}
                Throwing:  {8}",
                    reporting,
                    websiteName,
                    projectName,
                    projectId,
                    environmentName,
                    correlationId,
                    workItemType,
                    exceptionType,
                    exceptionEnvironmentName));
        }

        private string GetRemoteName(IWorkItem workItem)
        {
            // Only deploy and restore work items carry a remote URL. Any other item, or one whose
            // RemoteUrl is null, returns null.
            var deployRestoreWorkItemBase = workItem as DeployRestoreWorkItemBase;
            if (deployRestoreWorkItemBase == null || deployRestoreWorkItemBase.RemoteUrl == null)
            {
                return null;
            }

            var remoteUrl = deployRestoreWorkItemBase.RemoteUrl;
            // Picks the first workspace whose Url is a base of the remote URL, so the order of
            // Workspaces decides the result when URLs overlap. No match returns "error", and a
            // workspace Url that is not an absolute URI makes the Uri constructor throw.
            return _environments.FirstOrDefault(x => new Uri(x.Url).IsBaseOf(remoteUrl))?.Name ?? "error";
        }

        public void Dispose()
        {
        }
    }
}
