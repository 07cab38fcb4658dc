/*
 * Bridges Deploy and Umbraco events to a Rebus bus and the debug log for an Umbraco Cloud site.
 * Initialize records site and project details, derives a repository path from the web root, and
 * subscribes handlers to disk writes and deletes, user-database updates, task and remote outcomes,
 * and outgoing email. Disk events become ApplyChangesFromWwwRootToRepositoryCommand messages that
 * list web-root-relative paths marked as created or deleted, with a commit message built from the
 * first reference. Email events become SendEmailCommand messages. Task and remote outcomes are
 * only written to the debug log, and session work items are skipped. Initialize must run before
 * any handler fires, because the handlers read the fields it sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebus.Bus;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Events;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.WorkItems;
using Umbraco.Deploy.Work;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Mvc;
using Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Email;
using Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Git;
using EmailSender = Umbraco.Core.EmailSender;
using MailAddress = System.Net.Mail.MailAddress;

namespace Umbraco.Deploy.Cloud.Messaging.FileBased
{
    /// <summary>
    /// Singleton service for file-based message passing that works with Umbraco Cloud
    /// </summary>
    internal class MessagingService : IMessagingService
    {
        private readonly ILogger _logger;
        private readonly IBus _bus;

        /// <summary>
        /// Non-empty once Initialize has run, and it serves as the guard against a second
        /// initialization.
        /// </summary>
        private string _siteIdentifier;
        /// <summary>
        /// Web-root directory; OnDelete and OnWrite strip this prefix from file paths to make them
        /// relative.
        /// </summary>
        private string _baseDirectory;
        /// <summary>
        /// Derived by swapping wwwroot for repository and trimming trailing backslashes, e.g.
        /// D:\home\site\wwwroot\ becomes D:\home\site\repository; in this class only the Initialize
        /// log line reads it.
        /// </summary>
        private string _baseGitRepositoryPath;

        private string _environmentName;
        private string _projectName;
        private Guid _projectId;

        /// <summary>
        /// Holds the full names of four Deploy exception types as strings, built with Type.ToString
        /// in the static constructor.
        /// </summary>
        private static readonly HashSet<string> WarnExceptions;

        static MessagingService()
        {
            WarnExceptions = new HashSet<string>(new[]
            {
                typeof (RestoreSchemaMismatchException),
                typeof (DeploySchemaMismatchException),
                typeof (Exceptions.MergeConflictException),
                typeof (EnvironmentBusyException),
            }.Select(x => x.ToString()));

            // Event handlers compare this string with each event's WorkItemType, so session work
            // items are recognised by their full type name.
            SessionWorkItemType = typeof(SessionWorkItem).ToString();
        }

        public MessagingService(ILogger logger, IBus bus)
        {
            _logger = logger;
            _bus = bus;
        }

        public void Initialize(string siteIdentifier, string environmentName, string projectName, Guid projectId)
        {
            // A null or empty siteIdentifier leaves this guard unset, so a later call can still
            // initialize.
            if (!string.IsNullOrEmpty(_siteIdentifier))
            {
                _logger.Warn<MessagingService>("FileBased MessagingService could NOT be initialized again, because it is already initialized.");
                return;
            }

            _siteIdentifier = siteIdentifier;
            _environmentName = environmentName;
            _projectName = projectName;
            _projectId = projectId;
            _baseDirectory = AppDomain.CurrentDomain.GetRootDirectory();
            _baseGitRepositoryPath = _baseDirectory.Replace("wwwroot", "repository").TrimEnd('\\');

            // Wire up to get events from Deploy when a file is written
            DiskService.FilesDeleted += OnDelete;
            // These are static events, so the handlers stay attached for the life of the process;
            // the guard above is what stops a second call from attaching them again.
            DiskService.FilesWritten += OnWrite;

            // Wire up to get events from Deploy when a task fails
            WorkTask.TaskFailed += OnTaskFailed;

            // Wire up to get events from Deploy when a remote environment fails or completes
            LocalUmbracoEnvironment.RemoteFailed += OnRemoteFail;
            LocalUmbracoEnvironment.RemoteCompleted += OnRemoteComplete;
            WorkTask.TaskCompleted += OnTaskCompleted;

            // Wire up to get events when a file is written to disk, used to send changes made to the Umbraco user database (umbraco.sdf file) to Git
            CloudUserDatabaseHelper.UserUpdated += OnWrite;

            // Wire up to get events when Umbraco tries to send emails
            EmailSender.SendEmail += OnSendEmail;

            _logger.Info<MessagingService>(string.Format("Initialized using '{0}' as root and '{1}' as repository paths", _baseDirectory, _baseGitRepositoryPath));
        }

        /// <summary>
        /// Checks for delete events on disk files
        /// </summary>
        public void OnDelete(object sender, DiskFilesEventArgs args)
        {

            // Materialized once so that Count and indexing below do not enumerate the references
            // again.
            var references = args.References.ToList();
            if (references.Count == 0)
            {
                return;
            }

            // With three references whose first is a Template named Home, the message reads
            // "Removing Template 'Home' along with 3 other items"; the number is the total count,
            // including the first item.
            var commitMessage = references.Count > 1
                ? $"Removing {references[0].Type} '{references[0].Name}' along with {references.Count} other items"
                : $"Removing {references[0].Type} '{references[0].Name}'";

            // Flattens all files of every reference into forward-slash paths relative to the web
            // root, e.g. D:\site\wwwroot\Views\Home.cshtml with base D:\site\wwwroot\ becomes
            // Views/Home.cshtml; no grouping by type takes place.
            var filesGroupedByType = references
                .SelectMany(x => x.Files.Select(f => f.Replace(_baseDirectory, "").Replace("\\", "/").TrimStart("/"))).ToList();

            // A new correlation id is made for each event; it appears only in the debug log, not
            // in the bus message.
            SendRemoveAndCommitRequest(Guid.NewGuid(), filesGroupedByType, commitMessage, args.UserEmail, args.UserName);
        }

        /// <summary>
        /// Checks for write events on disk files
        /// </summary>
        public void OnWrite(object sender, DiskFilesEventArgs args)
        {
            var references = args.References.ToList();
            if (references.Count == 0)
            {
                return;
            }

            // Same shape as OnDelete, but with an Adding prefix; the send below marks each path
            // with a Create change type.
            var commitMessage = references.Count > 1
                ? $"Adding  {references[0].Type} '{references[0].Name}' along with {references.Count} other items"
                : $"Adding {references[0].Type} '{references[0].Name}'";

            var filesGroupedByType = references
                .SelectMany(x => x.Files.Select(f => f.Replace(_baseDirectory, "").Replace("\\", "/").TrimStart("/"))).ToList();

            SendCopyAndCommitRequest(Guid.NewGuid(), filesGroupedByType, commitMessage, args.UserEmail, args.UserName);

        }

        /// <summary>
        /// Logs the failure of a task, along with the name of the environment that threw the exception
        /// </summary>
        /// <remarks>
        /// If there's an exception from a remote, the name of the remote is looked up
        /// using <see cref="DeployConfigExtensions.DeployEnvironments"/>.
        /// </remarks>
        public void OnTaskFailed(object sender, TaskEventArgs args)
        {
            _logger.Debug<MessagingService>("TaskFailed was hit.");

            // Session work items are left out of failure reporting entirely.
            if (SessionWorkItemType == args.WorkItemType)
            {
                _logger.Debug<MessagingService>("WorkItemType is SessionWorkItemType - returning.");

                return;
            }

            ExceptionModel exception = null;
            string throwingEnvironmentName = null;
            // When the work item has no exception, both exception fields stay null and the log
            // shows them empty.
            if (args.WorkItem.Exception != null)
            {
                var remoteException = args.WorkItem.Exception as RemoteApiException;
                if (remoteException != null)
                {
                    exception = remoteException.Error;
                    // The environment comes from the configured workspace whose URL is a base of
                    // the remote URL; this site's environment is used only when GetRemoteName
                    // returns null, meaning there is no remote URL.
                    throwingEnvironmentName = GetRemoteName(args.WorkItem) ?? CloudInfos.EnvironmentName;
                }
                else
                {
                    exception = ExceptionModel.Create(args.WorkItem.Exception);
                    throwingEnvironmentName = CloudInfos.EnvironmentName;
                }
            }
            LogResult(args.WorkItem.Id.ToString(), "TaskFailed", _siteIdentifier, _projectId, _projectName, _environmentName,
                args.WorkItemType, exception?.ExceptionType, throwingEnvironmentName);
        }

        /// <summary>
        /// Logs a failure reported by a remote environment
        /// </summary>
        public void OnRemoteFail(object sender, FailInfos infos)
        {
            _logger.Debug<MessagingService>("OnAbortFromRemote was hit.");

            if (SessionWorkItemType == infos.WorkItemType)
            {
                _logger.Debug<MessagingService>("WorkItemType is SessionWorkItemType - returning.");

                return;
            }

            // A missing ExceptionEnvironment is attributed to this site's cloud environment.
            var throwingEnvironmentName = infos.ExceptionEnvironment ?? CloudInfos.EnvironmentName;
            // Unlike OnTaskFailed, the reporting environment here is the one carried in the remote
            // info, not this site's.
            LogResult(infos.WorkId.ToString(), "AbortFromRemote", _siteIdentifier, _projectId, _projectName, infos.WorkItemEnvironment,
                infos.WorkItemType, infos.Exception?.ExceptionType, throwingEnvironmentName);
        }

        /// <summary>
        /// Logs the completion of a task that has not been committed
        /// </summary>
        public void OnTaskCompleted(object sender, TaskEventArgs args)
        {
            _logger.Debug<MessagingService>("OnTaskCompleted was hit.");

            if (SessionWorkItemType == args.WorkItemType)
            {
                _logger.Debug<MessagingService>("WorkItemType is SessionWorkItemType - returning.");

                return;
            }

            // Committed work items are not logged here; every other status that reaches this
            // handler is logged.
            if (args.WorkItem.Status == WorkStatus.Committed)
                return;            
            LogResult(args.WorkItem.Id.ToString(), "TaskCompleted", _siteIdentifier, _projectId, _projectName, _environmentName,
                args.WorkItemType, "<none>", "");
        }

        /// <summary>
        /// Logs a completion reported by a remote environment
        /// </summary>
        public void OnRemoteComplete(object sender, CompleteInfos infos)
        {
            _logger.Debug<MessagingService>("OnCompleteFromRemote was hit.");

            if (SessionWorkItemType == infos.WorkItemType)
            {
                _logger.Debug<MessagingService>("WorkItemType is SessionWorkItemType - returning.");

                return;
            }
            
            LogResult(infos.WorkId.ToString(), "CompleteFromRemote", _siteIdentifier, _projectId, _projectName,
                infos.WorkItemEnvironment, infos.WorkItemType, "<none>", "");
        }

        /// <summary>
        /// Sends an email message that Umbraco tries to send via the messaging bus
        /// </summary>
        public void OnSendEmail(object sender, SendEmailEventArgs e)
        {
            // Each address is converted to the site-extension MailAddress type, keeping display
            // name and address; the sender's display name is also passed on its own.
            var message = new SendEmailCommand(e.Message.Body, e.Message.From.DisplayName, ToSiteExtensionEmailAddress(e.Message.From), e.Message.Subject, e.Message.To.Select(ToSiteExtensionEmailAddress).ToArray());

            // The synchronous bus API returns only after the send completes, so the email event
            // handler waits on it.
            _bus.Advanced.SyncBus.Send(message);

            _logger.Debug<MessagingService>($"Requested to send an email to {string.Join(",", e.Message.To)} with subject {e.Message.Subject} via the messaging bus");

        }

        public void SendCopyAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName)
        {
            // Every path becomes a Create entry; correlationId is not part of the message and is
            // only logged.
            var convertedFiles = files.Select(x => new CommitFileEntryDto(x, ChangeTypeDto.Create)).ToList();
            var message = new ApplyChangesFromWwwRootToRepositoryCommand(userName, userEmail, commitMessage, convertedFiles);

            _bus.Advanced.SyncBus.Send(message);

            _logger.Debug<MessagingService>($"Requesting that the following files are copied and committed to the git repository: {string.Join(", ", files)}\nWith correlation id: {correlationId}");
        }

        public void SendRemoveAndCommitRequest(Guid correlationId, List<string> files, string commitMessage, string userEmail, string userName)
        {
            // Every path becomes a Delete entry in the same command type used for writes.
            var convertedFiles = files.Select(x => new CommitFileEntryDto(x, ChangeTypeDto.Delete)).ToList();
            var message = new ApplyChangesFromWwwRootToRepositoryCommand(userName, userEmail, commitMessage, convertedFiles);

            _bus.Advanced.SyncBus.Send(message);

            _logger.Debug<MessagingService>($"Requesting the removal of the following files: {string.Join(", ", files)}\nWith correlation id: {correlationId}");
        }

        /// <summary>
        /// Produces one multi-line debug entry; nothing is sent on the bus.
        /// </summary>
        private void LogResult(string correlationId, string reporting, string websiteName, Guid projectId, string projectName, string environmentName,
            string workItemType, string exceptionType, string exceptionEnvironmentName)
        {
            _logger.Debug<MessagingService>($"Reporting {reporting}:\r\n" +
                                            $"                WebSite:   {websiteName}\r\n" +
                                            $"                Project:   {projectName} ({projectId})\r\n" +
                                            $"                Reporting: {environmentName}\r\n" +
                                            $"                Work Id:   {correlationId}\r\n" +
                                            $"                Work Type: {workItemType}\r\n" +
                                            $"                Exception: {exceptionType}\r\n" +
                                            $"                Throwing:  {exceptionEnvironmentName}");
        }

        /// <summary>
        /// Returns null when the work item is not a DeployRestoreWorkItemBase or has no remote URL,
        /// and "error" when no workspace URL is a base of the remote URL according to Uri.IsBaseOf;
        /// a workspace URL that is not an absolute URI makes new Uri throw.
        /// </summary>
        private static string GetRemoteName(IWorkItem workItem)
        {
            var realWorkItem = workItem as DeployRestoreWorkItemBase;
            if (realWorkItem?.RemoteUrl == null)
                return null;
            var url = realWorkItem.RemoteUrl;
            return UmbracoConfig.For.DeployEnvironments().Workspaces
                .FirstOrDefault(x => new Uri(x.Url).IsBaseOf(url))?.Name ?? "error";
        }

        private static Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Email.MailAddress ToSiteExtensionEmailAddress(MailAddress address)
        {
            return new Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Email.MailAddress(address.DisplayName, address.Address);
        }

        /// <summary>
        /// Assigned in the static constructor to SessionWorkItem's full type name.
        /// </summary>
        private static readonly string SessionWorkItemType;

    }
}
