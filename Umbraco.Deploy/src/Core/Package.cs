using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// The artifacts and relations that a source builds from a manifest, and that the target processes.
    /// </summary>
    public class Package
    {
        /// <summary>
        /// Marks a package whose files are not fetched at all.
        /// </summary>
        public static readonly Uri NoFileSource = new Uri("deploy://files/none");

        /// <summary>
        /// Marks a package whose files have been pushed to the session's temporary storage.
        /// </summary>
        public static readonly Uri TempFileSource = new Uri("deploy://files/temp");

        /// <summary>
        /// Gets the empty package, which is returned when there is nothing to deploy.
        /// </summary>
        public static Package Empty { get; } = new Package();

        /// <summary>
        /// Gets or sets the artifacts with their options, in the order they must be processed.
        /// </summary>
        public IEnumerable<ArtifactWithOptions> ArtifactsWithOptions { get; set; } = Enumerable.Empty<ArtifactWithOptions>();

        /// <summary>
        /// Gets the artifacts, in the order they must be processed.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<IArtifact> Artifacts => (ArtifactsWithOptions ?? Enumerable.Empty<ArtifactWithOptions>()).Select(x => x.Artifact);

        /// <summary>
        /// Gets or sets the relations.
        /// </summary>
        public IEnumerable<Relation> Relations { get; set; } = Enumerable.Empty<Relation>();

        /// <summary>
        /// Gets or sets where the files of the package come from: <see cref="NoFileSource"/>,
        /// <see cref="TempFileSource"/> or the url of the source environment.
        /// </summary>
        public Uri FileSourceInfos { get; set; }

        /// <summary>
        /// Appends a text description of the package to a string builder (a null one, as the log of a work item that does not log, gets nothing).
        /// </summary>
        public void ToText(StringBuilder text)
        {
            if (text == null) return;
            var artifactCount = ArtifactsWithOptions?.Count() ?? 0;
            var relations = (Relations ?? Enumerable.Empty<Relation>()).ToList();
            text.AppendLine($"Package: {artifactCount} artifact{(artifactCount == 1 ? "" : "s")}, {relations.Count} relation{(relations.Count == 1 ? "" : "s")}.");
            text.AppendLine("  Files: " + (FileSourceInfos == null ? "(not set)"
                : FileSourceInfos == NoFileSource ? "none"
                : FileSourceInfos == TempFileSource ? "pushed"
                : FileSourceInfos.ToString()));
            foreach (var relation in relations)
                text.AppendLine("  Relation " + relation);
        }

        /// <summary>
        /// Gets a text description of the package.
        /// </summary>
        public string ToText()
        {
            var text = new StringBuilder();
            ToText(text);
            return text.ToString();
        }
    }
}
