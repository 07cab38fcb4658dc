// Stand-in for the cloud platform's main service message contracts: the requests that the site sends to it
// over the message bus (plain message classes with the members that the cloud part sets).
using System.Collections.Generic;

namespace Concorde.Messaging.Contracts.Messages
{
    /// <summary>
    /// Asks the platform to send an invitation e-mail for the site.
    /// </summary>
    public class SendEditorInviteRequest
    {
        public string CorrelationId { get; set; }
        public string WebsiteIdentifier { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public string EmailRecipient { get; set; }
        public string FromName { get; set; }
        public string ReplyToEmail { get; set; }
    }

    /// <summary>
    /// Asks the platform to copy the site's files into its git repository and commit them.
    /// </summary>
    public class CopyAndCommitFilesWithIdentifierRequest
    {
        public string CorrelationId { get; set; }
        public string CommitMessage { get; set; }
        public string UserEmail { get; set; }
        public string UserName { get; set; }
        public string ExtendedMessage { get; set; }
        public List<string> FilePaths { get; set; }
        public string WebsiteName { get; set; }
        public string WebsiteRootPath { get; set; }
        public string GitRepositoryPath { get; set; }
    }

    /// <summary>
    /// Asks the platform to remove the site's files from its git repository and commit that.
    /// </summary>
    public class RemoveAndCommitFilesWithIdentifierRequest
    {
        public string CorrelationId { get; set; }
        public string CommitMessage { get; set; }
        public string UserEmail { get; set; }
        public string UserName { get; set; }
        public List<string> FilePaths { get; set; }
        public string WebsiteName { get; set; }
        public string WebsiteRootPath { get; set; }
        public string GitRepositoryPath { get; set; }
    }
}
