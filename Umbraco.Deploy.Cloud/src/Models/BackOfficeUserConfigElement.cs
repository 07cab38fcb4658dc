/*
 * Immutable back-office user settings, set once through the constructor: a cloud user type, an
 * email match string, a user group and a language. It also holds whether back-office access is
 * disabled, plus content and media start nodes as GUIDs. None of the arguments is validated or
 * defaulted here.
 */
namespace Umbraco.Deploy.Cloud.Models
{
    using System;

    internal class BackOfficeUserConfigElement
    {
        public BackOfficeUserConfigElement(string cloudUserType, string emailMatch, BackOfficeUserGroupConfigElement userGroup, string language, bool disableBackOfficeAccess, Guid startNodeContent, Guid startNodeMedia)
        {
            this.CloudUserType = cloudUserType;
            this.EmailMatch = emailMatch;
            this.UserGroup = userGroup;
            this.Language = language;
            this.DisableBackOfficeAccess = disableBackOfficeAccess;
            this.StartNodeContent = startNodeContent;
            this.StartNodeMedia = startNodeMedia;
        }

        public string CloudUserType { get; }

        public string EmailMatch { get; }

        public BackOfficeUserGroupConfigElement UserGroup { get; }

        public string Language { get; }

        public bool DisableBackOfficeAccess { get; }

        public Guid StartNodeContent { get; }

        public Guid StartNodeMedia { get; }
    }
}
