using System;
using System.Collections.Generic;
using System.Linq;
using Concorde.Messaging.Contracts.Messages;
using Rebus.Bus;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Mvc;
using Umbraco.Deploy.Work;
using Umbraco.Deploy.WorkItems;

using Umbraco.Core.Events;
using System.Net.Mail;

namespace Umbraco.Deploy.Cloud.Messaging.Msmq
{
    /// <summary>
    /// Relays Deploy disk changes and editor emails to the Rebus bus and logs work-task outcomes;
    /// Initialize must run before events arrive.
    /// </summary>
    internal class MessagingService : IMessagingService
    {
        private readonly ILogger _logger;
        private string _siteIdentifier;
        private string _baseDirectory;
        private string _baseGitRepositoryPath;
        private static readonly string SessionWorkItemType = typeof(SessionWorkItem).ToString();
        private string _environmentName;
        private string _projectName;
        private Guid _projectId;
        private readonly IBus _bus;

        /// <summary>
        /// HashSet contains the names of Deploy Exceptions that we want to give Warning
        /// as opposed to an Error for diagnostic purposes. It is just a Set of debugging
        /// Exceptions
        /// </summary>
        private static readonly HashSet<string> WarnExceptions = 
            new HashSet<string>(new []
            {
                typeof(RestoreSchemaMismatchException),
                typeof(DeploySchemaMismatchException),
                typeof(MergeConflictException),
                typeof(EnvironmentBusyException)
            }.Select(x => x.ToString())); 

        /// <summary>
        /// Creates and returns a new MessagingService.
        /// </summary>
        /// <param name="logger">Local instance of ILogger</param>
        /// <param name="bus">Rebus bus instance</param>
        public MessagingService(ILogger logger, IBus bus) {
            _logger = logger;
            _bus = bus;
        }

        /// <summary>
        /// Wires up events from Umbraco Deploy controllers and work items, extracting
        /// files and dispatching them over the Messaging Bus to be Copied and Committed by git
        /// as well as logging the activity.
        /// </summary>
        public void Initialize(string siteIdentifier, string environmentName, string projectName, Guid projectId)
        {
            // This is a guard against a second initialization, because the handlers below would
            // otherwise be attached twice and every message sent twice.
            if (!string.IsNullOrEmpty(_siteIdentifier))
            {
                _logger.Warn<MessagingService>("MSMQ MessagingService could NOT be initialized again, because it is already initialized.");
                return;
            }

            _siteIdentifier = siteIdentifier;
            _environmentName = environmentName;
            _projectName = projectName;
            _projectId = projectId;

            _baseDirectory = PathExtensions.GetRootDirectory(AppDomain.CurrentDomain);
            // Assumes the repository sits beside wwwroot, e.g. D:\home\site\wwwroot\ becomes
            // D:\home\site\repository.
            _baseGitRepositoryPath = _baseDirectory.Replace("wwwroot", "repository").TrimEnd('\\');
            
            DiskService.FilesDeleted += OnDelete;
            DiskService.FilesWritten += OnWrite;
            WorkTask.TaskFailed += OnTaskFailed;
            LocalUmbracoEnvironment.RemoteFailed += OnRemoteFail;
            LocalUmbracoEnvironment.RemoteCompleted += OnRemoteComplete;
            WorkTask.TaskCompleted += OnTaskCompleted;
            // User updates reuse OnWrite, so they are committed in the same way as content writes.
            CloudUserDatabaseHelper.UserUpdated += OnWrite;
            EmailSender.SendEmail += OnSendEmail;
            Umbraco.Core.Logging.LoggerExtensions.Info<MessagingService>(_logger, string.Format("Initialized using '{0}' as root and '{1}' as repository paths", _baseDirectory, _baseGitRepositoryPath));
        }

        #region Event Handlers

        /// <summary>
        /// Triggered when Umbraco Deploy deletes Content from disk, this sends a request to remove and commit
        /// the files from this site.
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="args">Files being deleted.</param>
        public void OnDelete(object sender, DiskFilesEventArgs args)
        {
            var references = args.References.ToList();
            // An empty change set sends nothing, so no commit is made without files.
            if (references.Count == 0) return;
            
            // Start constructing a message.
            var message = references.Count > 1
                ? string.Format("Removing {0} '{1}' along with {2} other items", references[0].Type, references[0].Name, references.Count - 1)
                : string.Format("Removing {0} '{1}'", references[0].Type, references[0].Name);

            // Start constructing a list of files.
            var files = references.SelectMany(x => x.Files).ToList();

            // Send a request passing all files with a new unique id.
            SendRemoveAndCommitRequest(Guid.NewGuid(), files, message, args.UserEmail, args.UserName, _baseDirectory, _baseGitRepositoryPath);
        }

        /// <summary>
        /// Triggered when Umbraco Deploy writes Content to disk, this sends a request to copy and commit
        /// the files from this site.
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="args">The files being written</param>
        public void OnWrite(object sender, DiskFilesEventArgs args)
        {
            var references = args.References.ToList();
            if (references.Count == 0) return;
            
            // Start constructing a message.
            var message = references.Count > 1
                ? string.Format("Adding  {0} '{1}' along with {2} other items", references[0].Type, references[0].Name, references.Count - 1)
                : string.Format("Adding {0} '{1}'", references[0].Type, references[0].Name);

            // Start constructing a list of files.
            var files = references.SelectMany(x => x.Files).ToList();

            // Send a request passing all files with a new unique id.
            SendCopyAndCommitRequest(Guid.NewGuid(), files, message, args.UserEmail, args.UserName, _baseDirectory, _baseGitRepositoryPath);
        }

        /// <summary>
        /// Triggered when a work task fails, it logs the failure and its exception.
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="args">The arguments which has the work item and its exception</param>
        public void OnTaskFailed(object sender, TaskEventArgs args)
        {
            _logger.Debug<MessagingService>("TaskFailed was hit.");

            // Session work items are skipped here and in the other handlers, so they never produce
            // log entries.
            if (SessionWorkItemType == args.WorkItemType)
            {
                _logger.Debug<MessagingService>("WorkItemType is SessionWorkItemType - returning.");
                return;
            }
            
            ExceptionModel exception = null;
            string exceptionEnvironment = null;

            if (args.WorkItem.Exception != null)
            {
                var remote = args.WorkItem.Exception as RemoteApiException;
                if (remote != null)
                {
                    // the exception has been generated on remote environment, thus the work item exception model
                    // holds the real exception (exceptions are wrapped twice, first by the remote controller which
                    // serializes the exception as an exception model - then the local api client that processed the
                    // remote response into a local exception, wrapped inside a three of HttpExceptions
                    // so here we need to unpeel them and log the real (exception model) exception - which can be
                    // a Deploy Exception -, proxying the environment name

                    // our ExceptionModel may be null if the remote is an older version that did not report 
                    // ExceptionModel - leave the exception as null

                    exception = remote.Error;
                    // When the remote URL matches no workspace, the name comes back as "error" and
                    // not null, so the fallback applies only to non-remote work items.
                    exceptionEnvironment = GetRemoteName(args.WorkItem) ?? CloudInfos.EnvironmentName;
                }
                else
                {
                    // the exception has been generated locally -> create an ExceptionModel and log it
                    exception = ExceptionModel.Create(args.WorkItem.Exception);
                    exceptionEnvironment = CloudInfos.EnvironmentName;
                }
            }
            
            // exception may be null when a remote of an older version sent no model, and then the
            // exception type is logged as null.
            LogResult(args.WorkItem.Id.ToString(), "TaskFailed", 
                _siteIdentifier,                        // log to this site
                _projectId, _projectName,               // specify the project
                _environmentName,                       // mark the work item as failed on our environment
                args.WorkItemType, exception?.ExceptionType, exceptionEnvironment);

        }

        /// <summary>
        /// Called when an exception is thrown on the remote environment.
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="infos">Information about the completion</param>
        public void OnRemoteFail(object sender, FailInfos infos)
        {
            _logger.Debug<MessagingService>("OnAbortFromRemote was hit.");

            if (SessionWorkItemType == infos.WorkItemType)
            {
                _logger.Debug<MessagingService>("WorkItemType is SessionWorkItemType - returning.");
                return;
            }

            // A remote that does not report its environment is attributed to this one.
            var exceptionEnvironment = infos.ExceptionEnvironment ?? CloudInfos.EnvironmentName;

            LogResult(infos.WorkId.ToString(), "AbortFromRemote", 
                _siteIdentifier,                        // log to this site
                _projectId, _projectName,               // specify the project
                infos.WorkItemEnvironment,              // the remote environment where work has been done
                infos.WorkItemType, infos.Exception?.ExceptionType, exceptionEnvironment);

        }

        private static string GetResult(string exceptionType)
        {
            // The listed Deploy exceptions rate as Warning; any other type, null included, rates
            // as Failed.
            return WarnExceptions.Contains(exceptionType) ? "Warning" : "Failed";
        }

        /// <summary>
        /// Triggered when Umbraco Deploy notes a WorkItem as Complete. This simply logs the event
        /// without starting an orchestration.
        /// </summary>
        /// <param name="sender">Event Sender.</param>
        /// <param name="args">Arguments containing the WorkItem</param>
        public void OnTaskCompleted(object sender, TaskEventArgs args)
        {
            _logger.Debug<MessagingService>("OnTaskCompleted was hit.");

            if (SessionWorkItemType == args.WorkItemType)
            {
                _logger.Debug<MessagingService>("WorkItemType is SessionWorkItemType - returning.");
                return;
            }

            // only log aborted workitems if aborted on this environment, otherwise will be logged by the environment that did the abort
            if (args.WorkItem.Status == WorkStatus.Aborted)
                return;

            // normal & successful completion, mostly local - but if the work item is a local-environment orchestrator
            // and it creates remote work tasks, then then remote work items are part of the task, and the task are
            // considered as successful only if all the remote work tasks are. so if any remote work task failed, the
            // work item failed
            // we cannot log complete-from-remote here, else we would log them a second time (event CompleteFromRemote)

            LogResult(
                args.WorkItem.Id.ToString(), "TaskCompleted",
                _siteIdentifier, // log to this site
                _projectId, _projectName, // specify the project
                _environmentName, // mark the work item as completed
                args.WorkItemType, "<none>", "");
        }

        /// <summary>
        /// Called when a remote connection has been completed.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="infos">Information about the response</param>
        public void OnRemoteComplete(object sender, CompleteInfos infos)
        {
            _logger.Debug<MessagingService>("OnCompleteFromRemote was hit.");

            if (SessionWorkItemType == infos.WorkItemType)
            {
                _logger.Debug<MessagingService>("WorkItemType is SessionWorkItemType - returning.");
                return;
            }

            // normal & successful completion of a work item orchestration (remote)

            LogResult(infos.WorkId.ToString(), "CompleteFromRemote",
                _siteIdentifier,                        // log to this site
                _projectId, _projectName,               // specify the project
                infos.WorkItemEnvironment,              // the remote environment where work has been done
                infos.WorkItemType, "<none>", "");
        }

        public void OnSendEmail(object sender, SendEmailEventArgs e)
        {
            _logger.Debug<MessagingService>("Request to send an email via the messaging bus");
            var correlationId = Guid.NewGuid().ToString();

            // A new correlation id is made per email, so duplicate events produce separate
            // requests.
            var msg = new SendEditorInviteRequest
            {
                CorrelationId = correlationId,
                WebsiteIdentifier = _siteIdentifier,
                EmailSubject = e.Message.Subject,
                EmailBody = e.Message.Body,
                EmailRecipient = string.Join(",", e.Message.To),
                FromName = e.Message.From.DisplayName,
                ReplyToEmail = e.Message.From.Address
            };

            _bus.Send(msg);
            _logger.Debug<MessagingService>(string.Format("Requested to send an email to {0} with subject {1} via the messaging bus", string.Join(",", e.Message.To), e.Message.Subject));
        }
        #endregion

        #region Orchestration Starters

        /// <summary>
        /// Called while handling an event from IDeploy that indicates a copy and commit needs to take place.
        /// </summary>
        /// <param name="correlationId">ID to pass with the request.</param>
        /// <param name="files">The files to be copied and committed.</param>
        /// <param name="commitMessage">Commit message to use.</param>
        /// <param name="userEmail">Email of the user doing the commit.</param>
        /// <param name="userName">Name of user doing the commit.</param>
        /// <param name="wwwrootPath">WebRoot path of this website.</param>
        /// <param name="gitRepositoryPath">Path to the git repository of this website.</param>
        public void SendCopyAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName, string wwwrootPath, string gitRepositoryPath)
        {
            var request = new CopyAndCommitFilesWithIdentifierRequest
            {
                CorrelationId = correlationId.ToString(),
                CommitMessage = commitMessage,
                UserEmail = userEmail,
                UserName = userName,
                ExtendedMessage = string.Empty,
                FilePaths = files,
                WebsiteName = _siteIdentifier,
                WebsiteRootPath = wwwrootPath,
                GitRepositoryPath = gitRepositoryPath
            };

            // Send is not awaited or checked here, and the debug line logs the request even though
            // it does not confirm delivery.
            _bus.Send(request);
            _logger.Debug<MessagingService>(() => 
                string.Format("Requesting that the following files are copied and committed to the git repository: {0}\nWith correlation id: {1}",
                string.Join(", ", files), correlationId));
        }

        /// <summary>
        /// Called while handling an event from IDeploy that indicates a removal and commit needs to take place.
        /// </summary>
        /// <param name="correlationId">ID to pass with the request.</param>
        /// <param name="files">The files to be removed and committed.</param>
        /// <param name="commitMessage">Commit message to use.</param>
        /// <param name="userEmail">Email of the user doing the commit.</param>
        /// <param name="userName">Name of user doing the commit.</param>
        /// <param name="wwwrootPath">WebRoot path of this website.</param>
        /// <param name="gitRepositoryPath">Path to the git repository of this website.</param>
        public void SendRemoveAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName, string wwwrootPath, string gitRepositoryPath)
        {
            var request = new RemoveAndCommitFilesWithIdentifierRequest()
            {
                CorrelationId = correlationId.ToString(),
                CommitMessage = commitMessage,
                UserEmail = userEmail,
                UserName = userName,
                FilePaths = files,
                WebsiteName = _siteIdentifier,
                WebsiteRootPath = wwwrootPath,
                GitRepositoryPath = gitRepositoryPath
            };

            _bus.Send(request);
            _logger.Debug<MessagingService>(() => 
                string.Format("Requesting the removal of the following files: {0}\nWith correlation id: {1}",
                string.Join(", ", files), correlationId));
        }
        #endregion

        #region Shared Goodness

        private void LogResult(string correlationId, string reporting, 
            string websiteName, Guid projectId, string projectName,
            string environmentName, string workItemType, string exceptionType, string exceptionEnvironmentName)
        {
            _logger.Debug<MessagingService>(string.Format(@"Reporting {0}:
                WebSite:   {1}
                Project:   {2} ({3})
                Reporting: {4}
                Work Id:   {5}
                Work Type: {6}
                Exception: {7}
                Throwing:  {8}", reporting, websiteName, 
                projectName, projectId,
                environmentName, correlationId, 
                workItemType, exceptionType, exceptionEnvironmentName));
        }

        private static string GetRemoteName(IWorkItem workItem)
        {
            var workitem = workItem as DeployRestoreWorkItemBase;
            if (workitem == null || workitem.RemoteUrl == null)
                return null;

            // get the remote environment name from configuration

            // the WorkItem has a parameter called RemoteUrl which is private, here we want to use it
            // so that we can get the environment name, not to connect to it - the RemoteUrl is where
            // we do connect to, but it is cloud specific, eg the scm url - not only does
            // it not exist in the configuration, but it is not meaningful to the user
            // generic environments use remoteWeb, and webHost may be different from the scm url
            // so we cannot simply use the url host
            // on the other hand, we have deployEnvironment/workspaces/NAME/url
            // so we need to find the workspace that "is a" base of remoteUrl and return its name
            var remoteUrl = workitem.RemoteUrl;

            // The first workspace whose URL is a base of the remote URL wins, so the order of
            // workspaces matters when they overlap; an invalid workspace URL throws.
            return UmbracoConfig.For.DeployEnvironments().Workspaces
                .FirstOrDefault(x => new Uri(x.Url).IsBaseOf(remoteUrl))?.Name ?? "error";
        }
        #endregion
    }
}
