// Stand-in for the host CMS: back office users and user groups.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models.Membership
{
    /// <summary>
    /// A back office user group, with its default permissions (one letter each) and sections.
    /// </summary>
    public interface IUserGroup : IEntity
    {
        string Alias { get; set; }

        string Name { get; set; }

        IEnumerable<string> Permissions { get; set; }

        IEnumerable<string> AllowedSections { get; }

        void AddAllowedSection(string sectionAlias);
    }

    public class UserGroup : EntityBase, IUserGroup
    {
        private readonly List<string> _sections = new List<string>();
        private List<string> _permissions = new List<string>();

        public UserGroup()
        { }

        public UserGroup(string alias, string name, IEnumerable<string> permissions)
        {
            Alias = alias;
            Name = name;
            Permissions = permissions;
        }

        public string Alias { get; set; }

        public string Name { get; set; }

        public IEnumerable<string> Permissions
        {
            get => _permissions;
            set => _permissions = value?.ToList() ?? new List<string>();
        }

        public IEnumerable<string> AllowedSections => _sections.AsReadOnly();

        public void AddAllowedSection(string sectionAlias)
        {
            if (!_sections.Contains(sectionAlias)) _sections.Add(sectionAlias);
        }

        /// <summary>
        /// Two stored groups are equal when they have the same id (as the host's entities are).
        /// </summary>
        public override bool Equals(object obj)
            => ReferenceEquals(this, obj) || obj is UserGroup other && HasIdentity && other.HasIdentity && Id == other.Id;

        public override int GetHashCode() => HasIdentity ? Id.GetHashCode() : base.GetHashCode();
    }

    /// <summary>
    /// A back office user and the groups it belongs to.
    /// </summary>
    public interface IUser : IEntity
    {
        string Name { get; set; }

        string Username { get; set; }

        string Email { get; set; }

        /// <summary>
        /// Gets or sets whether the user may sign in (the user is not disabled).
        /// </summary>
        bool IsApproved { get; set; }

        /// <summary>
        /// Gets or sets whether the user is locked out.
        /// </summary>
        bool IsLockedOut { get; set; }

        /// <summary>
        /// Gets or sets when the user last signed in (default when never).
        /// </summary>
        DateTime LastLoginDate { get; set; }

        IEnumerable<IUserGroup> Groups { get; }

        /// <summary>
        /// Gets the sections allowed by any of the user's groups.
        /// </summary>
        IEnumerable<string> AllowedSections { get; }

        void AddGroup(IUserGroup group);
    }

    public class User : EntityBase, IUser
    {
        private readonly List<IUserGroup> _groups = new List<IUserGroup>();

        public User()
        { }

        public User(string name, string email, string username)
        {
            Name = name;
            Email = email;
            Username = username;
        }

        public string Name { get; set; }

        public string Username { get; set; }

        public string Email { get; set; }

        public bool IsApproved { get; set; } = true;

        public bool IsLockedOut { get; set; }

        public DateTime LastLoginDate { get; set; }

        public IEnumerable<IUserGroup> Groups => _groups.AsReadOnly();

        public IEnumerable<string> AllowedSections => _groups.SelectMany(x => x.AllowedSections).Distinct().ToList();

        public void AddGroup(IUserGroup group)
        {
            if (group != null && _groups.All(x => !string.Equals(x.Alias, group.Alias, StringComparison.OrdinalIgnoreCase)))
                _groups.Add(group);
        }
    }
}
