namespace Umbraco.Deploy.Cloud.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LightInject;
    using Rebus.Bus;
    using Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Email;
    using Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Git;
    using Umbraco.Core;
    using Umbraco.Core.Composing;
    using Umbraco.Core.Events;
    using Umbraco.Core.Logging;
    using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
    using Umbraco.Deploy.Cloud.Initializing;
    using Umbraco.Deploy.Disk;
    using Umbraco.Deploy.Environments;
    using Umbraco.Deploy.Events;

    /// <summary>
    /// Hands the site's changed files and its e-mails to the hosting's site extension through file-system
    /// queues under a folder (see ServiceContainerExtensions.RegisterRebusWithFileBasedQueues). Written and
    /// deleted disk files and updated user files become commands that apply the change to the site's git
    /// repository, with paths relative to the site root.
    /// </summary>
    internal class FileMessagingService : IMessagingService
    {
        private readonly string _folder;
        private ILogger _logger;
        private IBus _bus;
        private string _baseDirectory;

        public FileMessagingService(string folder)
        {
            _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        }

        /// <summary>
        /// Starts the bus and subscribes to the static events. A second call does nothing, so that the
        /// handlers are subscribed once.
        /// </summary>
        public void Initialize(ICurrentEnvironmentInfo currentEnvironmentInfo, IDeployCloudConfig deployCloudConfig)
        {
            if (_bus != null)
            {
                return;
            }

            _logger = Current.Logger;
            _baseDirectory = PathExtensions.GetRootDirectory(AppDomain.CurrentDomain);

            // The bus gets a container of its own: it only sends, and the site's container is built.
            var container = new ServiceContainer();
            container.RegisterRebusWithFileBasedQueues(currentEnvironmentInfo, _folder);
            _bus = container.GetInstance<IBus>();

            DiskService.FilesWritten += OnWrite;
            DiskService.FilesDeleted += OnDelete;
            CloudUsersInitializer.UserUpdated += OnWrite;
            EmailSender.SendEmail += OnSendEmail;

            _logger.Info<FileMessagingService>("Initialized with the queues in '{Folder}' and '{Root}' as site root", _folder, _baseDirectory);
        }

        public void OnWrite(object sender, DiskFilesEventArgs args)
        {
            var references = args.References.ToList();
            if (references.Count == 0)
            {
                return;
            }

            var commitMessage = references.Count > 1
                ? $"Adding {references[0].Type} '{references[0].Name}' along with {references.Count} other items"
                : $"Adding {references[0].Type} '{references[0].Name}'";

            Send(references.SelectMany(x => x.Files), ChangeTypeDto.Create, commitMessage, args.UserEmail, args.UserName);
        }

        public void OnDelete(object sender, DiskFilesEventArgs args)
        {
            var references = args.References.ToList();
            if (references.Count == 0)
            {
                return;
            }

            var commitMessage = references.Count > 1
                ? $"Removing {references[0].Type} '{references[0].Name}' along with {references.Count} other items"
                : $"Removing {references[0].Type} '{references[0].Name}'";

            Send(references.SelectMany(x => x.Files), ChangeTypeDto.Delete, commitMessage, args.UserEmail, args.UserName);
        }

        public void OnSendEmail(object sender, SendEmailEventArgs e)
        {
            var message = new SendEmailCommand(e.Message.Body, e.Message.From.DisplayName, ToMailAddress(e.Message.From), e.Message.Subject, e.Message.To.Select(ToMailAddress).ToArray());

            _bus.Advanced.SyncBus.Send(message);
            _logger.Debug<FileMessagingService>($"Requested to send an email to {string.Join(",", e.Message.To)} with subject {e.Message.Subject} via the messaging bus");
        }

        /// <summary>
        /// Sends one command for all files; a send failure is thrown back into whoever raised the event.
        /// </summary>
        private void Send(IEnumerable<string> files, ChangeTypeDto changeType, string commitMessage, string userEmail, string userName)
        {
            // e.g. with root C:\site\wwwroot\, C:\site\wwwroot\data\revision\x.uda becomes data/revision/x.uda
            var entries = files
                .Select(f => new CommitFileEntryDto(f.Replace(_baseDirectory, "").Replace("\\", "/").TrimStart("/"), changeType))
                .ToList();

            _bus.Advanced.SyncBus.Send(new ApplyChangesFromWwwRootToRepositoryCommand(userName, userEmail, commitMessage, entries));
            _logger.Debug<FileMessagingService>($"Requested {changeType} of the following files in the git repository: {string.Join(", ", entries.Select(x => x.Path))}");
        }

        private static MailAddress ToMailAddress(System.Net.Mail.MailAddress address)
        {
            return new MailAddress(address.DisplayName, address.Address);
        }
    }
}
