using System.Collections.Generic;
using Umbraco.Core;

namespace Umbraco.Deploy.Artifacts.ContentType
{
    /// <summary>
    /// Represents a document type artifact.
    /// </summary>
    public class DocumentTypeArtifact : ContentTypeArtifactBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentTypeArtifact"/> class.
        /// </summary>
        /// <param name="udi">The UDI.</param>
        public DocumentTypeArtifact(GuidUdi udi)
            : base(udi)
        { }

        /// <summary>
        /// Gets or sets the default template Udi.
        /// </summary>
        public GuidUdi DefaultTemplate { get; set; }

        /// <summary>
        /// Gets or sets the Udis of the allowed templates.
        /// </summary>
        public IEnumerable<GuidUdi> AllowedTemplates { get; set; }

        /// <summary>
        /// Gets or sets the content version cleanup policy settings.
        /// </summary>
        public ContentVersionCleanupPolicySettings HistoryCleanup { get; set; }

        /// <summary>
        /// Represents content version cleanup policy settings.
        /// </summary>
        public class ContentVersionCleanupPolicySettings
        {
            /// <summary>
            /// Gets or sets a value indicating whether to prevent cleanup.
            /// </summary>
            public bool PreventCleanup { get; set; }

            /// <summary>
            /// Gets or sets the number of days for which to keep all versions.
            /// </summary>
            public int? KeepAllVersionsNewerThanDays { get; set; }

            /// <summary>
            /// Gets or sets the number of days for which to keep the latest version per day.
            /// </summary>
            public int? KeepLatestVersionPerDayForDays { get; set; }
        }
    }
}
