// Stand-in for the host CMS: the constants of the host that the add-on uses.
namespace Umbraco.Core
{
    /// <summary>
    /// Constants of the host.
    /// </summary>
    public static partial class Constants
    {
        /// <summary>
        /// System-wide values.
        /// </summary>
        public static class System
        {
            /// <summary>
            /// The id of the root of the content trees.
            /// </summary>
            public const int Root = -1;

            /// <summary>
            /// The name of the connection string of the host's database.
            /// </summary>
            public const string UmbracoConnectionName = "umbracoDbDSN";
        }

        /// <summary>
        /// Aliases of the back-office sections.
        /// </summary>
        public static class Applications
        {
            public const string Content = "content";
            public const string Settings = "settings";
        }

        /// <summary>
        /// Conventional aliases.
        /// </summary>
        public static class Conventions
        {
            public static class Media
            {
                /// <summary>
                /// The alias of the property that holds a media item's file.
                /// </summary>
                public const string File = "umbracoFile";
            }

            public static class Member
            {
                /// <summary>
                /// The prefix of the member roles the host makes for its own use.
                /// </summary>
                public const string InternalRolePrefix = "__umbracoRole";
            }
        }

        /// <summary>
        /// Invariant names of the database providers.
        /// </summary>
        public static class DatabaseProviders
        {
            public const string SqlCe = "System.Data.SqlServerCe.4.0";
            public const string SqlServer = "System.Data.SqlClient";
        }

        /// <summary>
        /// Property editors.
        /// </summary>
        public static class PropertyEditors
        {
            /// <summary>
            /// Aliases of the built-in property editors.
            /// </summary>
            public static class Aliases
            {
                public const string MediaPicker = "Umbraco.MediaPicker";
                public const string MediaPicker3 = "Umbraco.MediaPicker3";
                public const string MemberGroupPicker = "Umbraco.MemberGroupPicker";
                public const string MultiNodeTreePicker = "Umbraco.MultiNodeTreePicker";
                public const string Tags = "Umbraco.Tags";
            }
        }

        /// <summary>
        /// Security values.
        /// </summary>
        public static class Security
        {
            /// <summary>
            /// The id of the super user.
            /// </summary>
            public const int SuperUserId = -1;
        }
    }
}
