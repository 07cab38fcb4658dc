// Stand-in for the host CMS: member groups, domains, containers and public access entries.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models.Entities;

namespace Umbraco.Core.Models
{
    public interface IMemberGroup : IEntity
    {
        string Name { get; set; }

        int CreatorId { get; set; }
    }

    public class MemberGroup : EntityBase, IMemberGroup
    {
        /// <summary>
        /// Setting a new name only stores it, unlike the CMS, which also keeps the old name in the
        /// group's additional data under "previousName" so that handlers can follow a rename.
        /// </summary>
        public string Name { get; set; }

        public int CreatorId { get; set; }
    }

    public interface IDomain : IEntity
    {
        string DomainName { get; set; }

        int? LanguageId { get; set; }

        int? RootContentId { get; set; }

        bool IsWildcard { get; }

        string LanguageIsoCode { get; }
    }

    public class UmbracoDomain : EntityBase, IDomain
    {
        public UmbracoDomain(string domainName)
        {
            DomainName = domainName;
        }

        public UmbracoDomain(string domainName, string languageIsoCode)
            : this(domainName)
        {
            LanguageIsoCode = languageIsoCode;
        }

        public string DomainName { get; set; }

        public int? LanguageId { get; set; }

        public int? RootContentId { get; set; }

        /// <summary>
        /// Gets a value indicating whether this is a culture-only domain ("*123"), not a host name.
        /// </summary>
        public bool IsWildcard => string.IsNullOrWhiteSpace(DomainName) || DomainName.StartsWith("*");

        public string LanguageIsoCode { get; set; }
    }

    /// <summary>
    /// A folder holding content types, media types or data types.
    /// </summary>
    public class EntityContainer : TreeEntityBase, IUmbracoEntity
    {
        public EntityContainer(Guid containedObjectType)
        {
            ContainedObjectType = containedObjectType;
            ParentId = Constants.System.Root;
            Level = 1;
        }

        /// <summary>
        /// Gets the object type of the items held (document type, media type or data type).
        /// </summary>
        public Guid ContainedObjectType { get; }

        public static Guid GetContainerObjectType(Guid containedObjectType)
        {
            switch (ObjectTypes.GetUmbracoObjectType(containedObjectType))
            {
                case UmbracoObjectTypes.DocumentType:
                    return ObjectTypes.GetGuid(UmbracoObjectTypes.DocumentTypeContainer);
                case UmbracoObjectTypes.MediaType:
                    return ObjectTypes.GetGuid(UmbracoObjectTypes.MediaTypeContainer);
                case UmbracoObjectTypes.DataType:
                    return ObjectTypes.GetGuid(UmbracoObjectTypes.DataTypeContainer);
                default:
                    throw new ArgumentException("Not a contained object type.", nameof(containedObjectType));
            }
        }
    }

    /// <summary>
    /// The protection of a document: login and no-access pages, and the rules that grant access.
    /// </summary>
    public class PublicAccessEntry : EntityBase
    {
        private readonly List<PublicAccessRule> _rules = new List<PublicAccessRule>();

        public PublicAccessEntry(IContent protectedNode, IContent loginNode, IContent noAccessNode, IEnumerable<PublicAccessRule> ruleCollection)
        {
            if (protectedNode == null) throw new ArgumentNullException(nameof(protectedNode));
            if (loginNode == null) throw new ArgumentNullException(nameof(loginNode));
            if (noAccessNode == null) throw new ArgumentNullException(nameof(noAccessNode));
            Key = Guid.NewGuid();
            ProtectedNodeId = protectedNode.Id;
            LoginNodeId = loginNode.Id;
            NoAccessNodeId = noAccessNode.Id;
            // A null rule collection gives an entry with no rules here, unlike the CMS, whose
            // constructor builds an observable collection from it and so throws on null.
            foreach (var rule in ruleCollection ?? Enumerable.Empty<PublicAccessRule>())
                AddRule(rule);
        }

        public int ProtectedNodeId { get; set; }

        public int LoginNodeId { get; set; }

        public int NoAccessNodeId { get; set; }

        public IEnumerable<PublicAccessRule> Rules => _rules.AsReadOnly();

        public PublicAccessRule AddRule(string ruleValue, string ruleType)
        {
            var rule = new PublicAccessRule { RuleValue = ruleValue, RuleType = ruleType };
            AddRule(rule);
            return rule;
        }

        public void RemoveRule(PublicAccessRule rule) => _rules.Remove(rule);

        private void AddRule(PublicAccessRule rule)
        {
            if (rule.Key == Guid.Empty) rule.Key = Guid.NewGuid();
            rule.AccessEntryId = Key;
            rule.CreateDate = rule.UpdateDate = DateTime.Now;
            _rules.Add(rule);
        }
    }

    public class PublicAccessRule : EntityBase
    {
        public Guid AccessEntryId { get; set; }

        public string RuleValue { get; set; }

        public string RuleType { get; set; }
    }
}
