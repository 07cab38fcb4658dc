/*
 * Groups the dependency mode constants used when a content type or template artifact refers to
 * other entities, with one nested class per artifact kind. Every constant shown is
 * ArtifactDependencyMode.Match, so each listed reference kind gets the same mode.
 */
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Artifacts
{
    public static class ArtifactDependencyModes
    {
        public static class ContentType
        {
            /// <summary>
            /// Being const, these values are copied into calling code when it compiles, so changing
            /// one here needs those callers rebuilt.
            /// </summary>
            public const ArtifactDependencyMode DefaultTemplate = ArtifactDependencyMode.Match;
            public const ArtifactDependencyMode AllowedTemplate = ArtifactDependencyMode.Match;
            public const ArtifactDependencyMode AllowedChildContentType = ArtifactDependencyMode.Match;
            public const ArtifactDependencyMode CompositionContentType = ArtifactDependencyMode.Match;
            public const ArtifactDependencyMode PropertyType = ArtifactDependencyMode.Match;
            public const ArtifactDependencyMode PropertyDataType = ArtifactDependencyMode.Match;
        }

        public static class Template
        {
            public const ArtifactDependencyMode File = ArtifactDependencyMode.Match;
            public const ArtifactDependencyMode Master = ArtifactDependencyMode.Match;
        }
    }
}
