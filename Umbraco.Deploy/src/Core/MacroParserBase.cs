using System.Collections.Generic;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Base implementation for macro parser service to handle parsing a macro json definition into an artifact and back
    /// </summary>
    /// <seealso cref="Umbraco.Core.Deploy.IMacroParser" />
    public abstract class MacroParserBase : IMacroParser2
    {
        /// <summary>
        /// Parses a macro.
        /// </summary>
        /// <param name="value">The Umb macro value.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <param name="contextCache">A <see cref="IContextCache"/> helper for performance optimizations in bulk operations.</param>
        /// <returns>The artifact macro xml.</returns>
        public abstract string ToArtifact(string value, ICollection<Umbraco.Core.Udi> dependencies, IContextCache contextCache);

        /// <summary>
        /// Parses a macro.
        /// </summary>
        /// <param name="value">The artifact macro xml.</param>
        /// <param name="contextCache">A <see cref="IContextCache"/> helper for performance optimizations in bulk operations.</param>
        /// <returns>The Umb macro value (JSON).</returns>
        public abstract string FromArtifact(string value, IContextCache contextCache);

        /// <summary>
        /// Parses a value using a mapping to pull dependencies or replaces the ids with UDI's.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <param name="editorAlias">The property value editor alias.</param>
        /// <param name="dependencies">A collection to which the parser can add dependencies.</param>
        /// <param name="direction">The replace direction.</param>
        /// <param name="contextCache">A <see cref="IContextCache"/> helper for performance optimizations in bulk operations.</param>
        /// <returns>
        /// The new parsed property value.
        /// </returns>
        public abstract string ReplaceAttributeValue(string value, string editorAlias, ICollection<Umbraco.Core.Udi> dependencies, Direction direction, IContextCache contextCache);

        /// <summary>
        /// Parses a macro.
        /// </summary>
        /// <param name="value">The Umb macro value.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <returns>The artifact macro xml.</returns>
        [System.Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public string ToArtifact(string value, ICollection<Umbraco.Core.Udi> dependencies) => ToArtifact(value, dependencies, PassThroughCache.Instance);

        /// <summary>
        /// Parses a macro.
        /// </summary>
        /// <param name="value">The artifact macro xml.</param>
        /// <returns>The Umb macro value (JSON).</returns>
        [System.Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public string FromArtifact(string value) => FromArtifact(value, PassThroughCache.Instance);

        /// <summary>
        /// Parses a value using a mapping to pull dependencies or replaces the ids with UDI's.
        /// </summary>
        /// <param name="value">The value to parse.</param>
        /// <param name="editorAlias">The property value editor alias.</param>
        /// <param name="dependencies">A collection to which the parser can add dependencies.</param>
        /// <param name="direction">The replace direction.</param>
        /// <returns>
        /// The new parsed property value.
        /// </returns>
        [System.Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public string ReplaceAttributeValue(string value, string editorAlias, ICollection<Umbraco.Core.Udi> dependencies, Direction direction) => ReplaceAttributeValue(value, editorAlias, dependencies, direction, PassThroughCache.Instance);
    }
}
