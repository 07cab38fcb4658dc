/*
 * Immutable user-group settings keyed by an alias. Both constructors throw ArgumentException when
 * the alias is null, empty or whitespace. The alias-only constructor leaves the start nodes as
 * Guid.Empty and the permissions and sections as null.
 */
namespace Umbraco.Deploy.Cloud.Models
{
    using System;
    using System.Collections.Generic;

    internal class BackOfficeUserGroupConfigElement
    {
        public string Alias { get; }

        public Guid StartNodeContent { get; }

        public Guid StartNodeMedia { get; }

        public string DefaultPermissions { get; }

        public IEnumerable<string> AllowedSections { get; }

        public BackOfficeUserGroupConfigElement(string alias)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", "alias");
            }

            this.Alias = alias;
        }

        public BackOfficeUserGroupConfigElement(string alias, Guid startNodeContent, Guid startNodeMedia, string defaultPermissions, IEnumerable<string> allowedSections)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", "alias");
            }

            this.Alias = alias;
            this.StartNodeContent = startNodeContent;
            this.StartNodeMedia = startNodeMedia;
            // A null, empty or whitespace permission string is replaced by a fixed default string;
            // any other value is kept as given.
            this.DefaultPermissions = string.IsNullOrWhiteSpace(defaultPermissions) ? "CADMOSKTPIURZ:5F7ï" : defaultPermissions;
            // A null section list is stored as null; no default is applied here.
            this.AllowedSections = allowedSections;
        }
    }
}
