// Stand-in for the cloud deployment site extension's message contracts: the command that applies the site's
// changed files to its git repository.
using System.Collections.Generic;

namespace Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Git
{
    /// <summary>
    /// Copies (or removes) the listed files from the site root to the repository and commits them as the user.
    /// </summary>
    public class ApplyChangesFromWwwRootToRepositoryCommand
    {
        public ApplyChangesFromWwwRootToRepositoryCommand(string userName, string userEmail, string commitMessage, List<CommitFileEntryDto> files)
        {
            UserName = userName;
            UserEmail = userEmail;
            CommitMessage = commitMessage;
            Files = files;
        }

        public string UserName { get; }
        public string UserEmail { get; }
        public string CommitMessage { get; }
        public List<CommitFileEntryDto> Files { get; }
    }

    /// <summary>
    /// One file of a commit: its path relative to the site root and what happened to it.
    /// </summary>
    public class CommitFileEntryDto
    {
        public CommitFileEntryDto(string path, ChangeTypeDto changeType)
        {
            Path = path;
            ChangeType = changeType;
        }

        public string Path { get; }
        public ChangeTypeDto ChangeType { get; }
    }

    public enum ChangeTypeDto
    {
        Create,
        Delete
    }
}
