using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a base implementation of <see cref="ILocalLinkParser"/>.
    /// </summary>
    public abstract class LocalLinkParserBase : ILocalLinkParser2
    {
        /// <inheritdoc/>
        public abstract string ToArtifact(string value, ICollection<Udi> dependencies, IContextCache contextCache);

        /// <inheritdoc/>
        public abstract string FromArtifact(string value, IContextCache contextCache);

        /// <inheritdoc/>
        [System.Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public string ToArtifact(string value, ICollection<Udi> dependencies)
            => ToArtifact(value, dependencies, PassThroughCache.Instance);

        /// <inheritdoc/>
        [System.Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public string FromArtifact(string value)
            => FromArtifact(value, PassThroughCache.Instance);
    }

    // Provides extension methods for local link parsers.
    public static class LocalLinkParserExtensions
    {
        /// <summary>
        /// Transforms a string value to an artifact value.
        /// </summary>
        /// <param name="localLinkParser">The local link parser.</param>
        /// <param name="value">The string value.</param>
        /// <param name="dependencies">A collection used to track dependencies.</param>
        /// <param name="contextCache">A cache.</param>
        /// <returns>The artifact value corresponding to the string value.</returns>
        public static string ToArtifact(this ILocalLinkParser localLinkParser, string value, ICollection<Udi> dependencies, IContextCache contextCache)
            => localLinkParser is ILocalLinkParser2 parser2
                ? parser2.ToArtifact(value, dependencies, contextCache)
                : localLinkParser.ToArtifact(value, dependencies);

        /// <summary>
        /// Transforms an artifact value to a string value.
        /// </summary>
        /// <param name="localLinkParser">The local link parser.</param>
        /// <param name="value">The artifact value.</param>
        /// <param name="contextCache">A cache.</param>
        /// <returns>The string value corresponding to the artifact value.</returns>
        public static string FromArtifact(this ILocalLinkParser localLinkParser, string value, IContextCache contextCache)
            => localLinkParser is ILocalLinkParser2 parser2
                ? parser2.FromArtifact(value, contextCache)
                : localLinkParser.FromArtifact(value);
    }
}
