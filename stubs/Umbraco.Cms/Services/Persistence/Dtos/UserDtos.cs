// Stand-in for the host CMS: the rows of the users tables.
using System;
using NPoco;
using Umbraco.Core.Persistence.DatabaseAnnotations;

namespace Umbraco.Core.Persistence.Dtos
{
    /// <summary>
    /// A row of umbracoUser: a back-office user.
    /// </summary>
    [TableName("umbracoUser")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class UserDto
    {
        /// <summary>
        /// Holds only some of the columns of Umbraco's UserDto, which also has fields such as
        /// failed login attempts and avatar, plus result columns for the user's groups and start
        /// nodes; a table created from this stub lacks them, and a user read through it carries
        /// none of them.
        /// </summary>
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("userDisabled")]
        public bool Disabled { get; set; }

        [Column("userNoConsole")]
        public bool NoConsole { get; set; }

        [Column("userName")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string UserName { get; set; }

        [Column("userLogin")]
        [Length(125)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Login { get; set; }

        [Column("userPassword")]
        [Length(500)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Password { get; set; }

        [Column("userEmail")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Email { get; set; }

        [Column("userLanguage")]
        [Length(10)]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string UserLanguage { get; set; }

        [Column("securityStampToken")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string SecurityStampToken { get; set; }

        [Column("createDate")]
        public DateTime CreateDate { get; set; }

        [Column("updateDate")]
        public DateTime UpdateDate { get; set; }

        [Column("lastLoginDate")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public DateTime? LastLoginDate { get; set; }
    }

    /// <summary>
    /// A row of umbracoUserGroup.
    /// </summary>
    [TableName("umbracoUserGroup")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class UserGroupDto
    {
        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("userGroupAlias")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Alias { get; set; }

        [Column("userGroupName")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Name { get; set; }

        [Column("userGroupDefaultPermissions")]
        [Length(50)]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string DefaultPermissions { get; set; }

        [Column("createDate")]
        public DateTime CreateDate { get; set; }

        [Column("updateDate")]
        public DateTime UpdateDate { get; set; }

        [Column("icon")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public string Icon { get; set; }

        [Column("startContentId")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public int? StartContentId { get; set; }

        [Column("startMediaId")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public int? StartMediaId { get; set; }
    }

    /// <summary>
    /// A row of umbracoUserGroup2App: a section allowed to a user group.
    /// </summary>
    [TableName("umbracoUserGroup2App")]
    [PrimaryKey("userGroupId", AutoIncrement = false)]
    [ExplicitColumns]
    public class UserGroup2AppDto
    {
        [Column("userGroupId")]
        [PrimaryKeyColumn(AutoIncrement = false, OnColumns = "userGroupId, app")]
        public int UserGroupId { get; set; }

        [Column("app")]
        [Length(50)]
        public string AppAlias { get; set; }
    }

    /// <summary>
    /// A row of umbracoUser2UserGroup: a user in a user group.
    /// </summary>
    [TableName("umbracoUser2UserGroup")]
    [PrimaryKey("userId", AutoIncrement = false)]
    [ExplicitColumns]
    public class User2UserGroupDto
    {
        [Column("userId")]
        [PrimaryKeyColumn(AutoIncrement = false, OnColumns = "userId, userGroupId")]
        public int UserId { get; set; }

        [Column("userGroupId")]
        public int UserGroupId { get; set; }
    }

    /// <summary>
    /// A row of umbracoUserStartNode: a start node of a user.
    /// </summary>
    [TableName("umbracoUserStartNode")]
    [PrimaryKey("id")]
    [ExplicitColumns]
    public class UserStartNodeDto
    {
        /// <summary>
        /// The kinds of start node.
        /// </summary>
        public enum StartNodeTypeValue
        {
            Content = 1,
            Media = 2
        }

        [Column("id")]
        [PrimaryKeyColumn]
        public int Id { get; set; }

        [Column("userId")]
        public int UserId { get; set; }

        [Column("startNode")]
        public int StartNode { get; set; }

        [Column("startNodeType")]
        public int StartNodeType { get; set; }
    }
}
