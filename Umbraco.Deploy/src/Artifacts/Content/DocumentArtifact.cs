using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Core.PublishedCache;
using Umbraco.Deploy.Checksums;
using Umbraco.Deploy.Connectors.ServiceConnectors.Wrappers;

namespace Umbraco.Deploy.Artifacts.Content
{
    /// <summary>
    /// Represents a document artifact.
    /// </summary>
    public class DocumentArtifact : ContentArtifactBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentArtifact"/> class.
        /// </summary>
        /// <param name="udi">The entity Udi.</param>
        public DocumentArtifact(GuidUdi udi)
            : base(udi)
        {
            // Starts as an empty list so culture infos can be added at once, but the public setter
            // can still replace it with null.
            CultureInfos = new List<DocumentCultureInfo>();
        }

        /// <summary>
        /// Gets or sets the alias.
        /// </summary>
        public string Alias => Name;

        /// <summary>
        /// Gets or sets the published version.
        /// </summary>
        public DocumentVersion PublishedVersion { get; set; }

        /// <summary>
        /// Gets or sets the draft version.
        /// </summary>
        public DocumentVersion DraftVersion { get; set; }

        /// <summary>
        /// Gets or sets the culture properties.
        /// </summary>
        public List<DocumentCultureInfo> CultureInfos { get; set; }

        /// <summary>
        /// Gets or sets the published cultures.
        /// </summary>
        public IEnumerable<string> PublishedCultures { get; set; }

        /// <summary>
        /// Gets or sets the writer name.
        /// </summary>
        /// <remarks>
        /// Used to be also set when published but not anymore in v8.<br />
        /// Must be marked ChecksumIgnore since v8.<br />
        /// </remarks>
        [ChecksumIgnore]
        public string Writer { get; set; }

        /// <summary>
        /// Gets or sets the public access login page Udi.
        /// </summary>
        public GuidUdi PublicAccessLoginContentId { get; set; }

        /// <summary>
        /// Gets or sets the public access no-access page Udi.
        /// </summary>
        public GuidUdi PublicAccessNoAccessContentId { get; set; }

        /// <summary>
        /// Gets or sets the public access rules.
        /// </summary>
        public IEnumerable<PublicAccessRule> PublicAccessRules { get; set; }

        /// <summary>
        /// The schedule
        /// </summary>
        public IEnumerable<ScheduleItem> Schedule { get; set; }

        /// <summary>
        /// Gets or sets the domains.
        /// </summary>
        public IEnumerable<DocumentDomainInfo> Domains { get; set; }

        /// <summary>
        /// Represents a document version.
        /// </summary>
        public class DocumentVersion
        {
            /// <summary>
            /// Gets or sets the template Udi.
            /// </summary>
            /// <remarks>Specifies the default template.</remarks>
            public GuidUdi Template { get; set; }

            /// <summary>
            /// Gets or sets the properties for all/invariant cultures, and segments.
            /// </summary>
            /// <remarks>
            /// <para>Indexed by property type alias + segment, then by culture.</para>
            /// <para>The invariant culture is represented by a null culture.</para>
            /// </remarks>
            public IDictionary<string, IDictionary<string, PropertyValueWithSegments>> Properties { get; set; }

            /// <summary>
            /// Gets or sets the update date.
            /// </summary>
            /// <remarks>Not used when deploying, and ignored when calculating the checksum.</remarks>
            [ChecksumIgnore]
            public DateTime UpdateDate { get; set; }
        }

        /// <summary>
        /// Represents a public access rule.
        /// </summary>
        public class PublicAccessRule
        {
            /// <summary>
            /// Gets or sets the rule value.
            /// </summary>
            public string RuleValue { get; set; }

            /// <summary>
            /// Gets or sets the rule type.
            /// </summary>
            public string RuleType { get; set; }
        }

        /// <summary>
        /// Represents a scheduled action
        /// </summary>
        public class ScheduleItem
        {
            /// <summary>
            /// Gets or sets the Id of the schedule item.
            /// </summary>
            public Guid Id { get; set; }

            /// <summary>
            /// Gets or sets the culture of the schedule item.
            /// </summary>
            public string Culture { get; set; }

            /// <summary>
            /// Gets or sets the date for the schedule item.
            /// </summary>
            public DateTime Date { get; set; }

            /// <summary>
            /// Gets or sets the schedule action of the schedule item.
            /// </summary>
            public ContentScheduleAction Action { get; set; }
        }

        /// <summary>
        /// Represents the culture info.
        /// </summary>
        public class DocumentCultureInfo
        {
            public string Culture { get; set; }

            public string Value { get; set; }

            /// <summary>
            /// Unlike DocumentVersion.UpdateDate, this date carries no ChecksumIgnore.
            /// </summary>
            public DateTime Date { get; set; }
        }

        /// <summary>
        /// Represents the domain info.
        /// </summary>
        public class DocumentDomainInfo
        {
            /// <summary>
            /// The language is named by ISO code, the same string LanguageArtifact exposes as
            /// IsoCode, not by a Udi.
            /// </summary>
            public string LanguageIsoCode { get; set; }
            public string DomainName { get; set; }
        }
    }
}
