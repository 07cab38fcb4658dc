using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a base implementation of <see cref="IImageSourceParser"/>.
    /// </summary>
    public abstract class ImageSourceParserBase : IImageSourceParser2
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

    // Provides extension methods for image source parsers.
    public static class ImageSourceParserExtensions
    {
        /// <summary>
        /// Transforms a string value to an artifact value.
        /// </summary>
        /// <param name="imageSourceParser">The image source parser.</param>
        /// <param name="value">The string value.</param>
        /// <param name="dependencies">A collection used to track dependencies.</param>
        /// <param name="contextCache">A cache.</param>
        /// <returns>The artifact value corresponding to the string value.</returns>
        public static string ToArtifact(this IImageSourceParser imageSourceParser, string value, ICollection<Udi> dependencies, IContextCache contextCache)
            => imageSourceParser is IImageSourceParser2 parser2
                ? parser2.ToArtifact(value, dependencies, contextCache)
                : imageSourceParser.ToArtifact(value, dependencies);

        /// <summary>
        /// Transforms an artifact value to a string value.
        /// </summary>
        /// <param name="imageSourceParser">The image source parser.</param>
        /// <param name="value">The artifact value.</param>
        /// <param name="contextCache">A cache.</param>
        /// <returns>The string value corresponding to the artifact value.</returns>
        public static string FromArtifact(this IImageSourceParser imageSourceParser, string value, IContextCache contextCache)
            => imageSourceParser is IImageSourceParser2 parser2
                ? parser2.FromArtifact(value, contextCache)
                : imageSourceParser.FromArtifact(value);
    }
}
