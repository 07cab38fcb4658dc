using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Deploy.Checksums;

namespace Umbraco.Deploy.Artifacts
{
    /// <summary>
    /// Holds separate published and draft versions, each with its own template and property values.
    /// </summary>
    public class DocumentArtifact : ContentArtifactBase
    {
        public DocumentArtifact(GuidUdi udi)
            : base(udi)
        { }

        // udi is the content Guid

        /// <summary>
        /// Gets the document alias.
        /// </summary>
        public string Alias => Name;

        public DateTime? ReleaseDate { get; set; }

        public DateTime? ExpireDate { get; set; }

        /// <summary>
        /// Gets or sets the document published version
        /// </summary>
        public DocumentVersion PublishedVersion { get; set; }

        public DocumentVersion DraftVersion { get; set; }

        /// <summary>
        /// Excluded from the checksum.
        /// </summary>
        [ChecksumIgnore]
        public string Writer { get; set; } // details
        /// <summary>
        /// Login and no-access pages are given as Udis so they resolve in the target environment.
        /// </summary>
        public GuidUdi PublicAccessLoginContentId { get; set; }
        public GuidUdi PublicAccessNoAccessContentId { get; set; }
        public IEnumerable<PublicAccessRule> PublicAccessRules { get; set; }

        public class DocumentVersion
        {
            /// <summary>
            /// Template is part of the checksum; UpdateDate is not.
            /// </summary>
            public GuidUdi Template { get; set; } // because it has actual handling code

            public IDictionary<string, string> Properties { get; set; }

            [ChecksumIgnore]
            public DateTime UpdateDate { get; set; } // details
        }

        public class PublicAccessRule
        {
            public string RuleValue { get; set; }
            public string RuleType { get; set; }
        }
    }
}
