using System.Collections.Generic;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Extension methods for IMacroParser.
    /// </summary>
    public static class MacroParserExtensions
    {
        /// <summary>
        /// Parses a macro.
        /// </summary>
        /// <param name="macroParser">The <see cref="IMacroParser"/> instance.</param>
        /// <param name="value">The Umb macro value.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <param name="contextCache">A <see cref="IContextCache"/> helper for performance optimizations in bulk operations.</param>
        /// <returns>The artifact macro xml.</returns>
        public static string ToArtifact(this IMacroParser macroParser, string value, ICollection<Umbraco.Core.Udi> dependencies, IContextCache contextCache)
        {
            // Parsers that implement only IMacroParser have no overload taking a cache, so they
            // receive the call without contextCache and its lookups are not shared for that
            // parser.
            var macroParser2 = macroParser as IMacroParser2;
            if (macroParser2 is null)
                return macroParser.ToArtifact(value, dependencies);

            // IMacroParser2 parsers get the caller's cache, letting repeated lookups across a bulk
            // operation reuse earlier results.
            return macroParser2.ToArtifact(value, dependencies, contextCache);
        }

        /// <summary>
        /// Parses a macro.
        /// </summary>
        /// <param name="macroParser">The <see cref="IMacroParser"/> instance.</param>
        /// <param name="value">The artifact macro xml.</param>
        /// <param name="contextCache">A <see cref="IContextCache"/> helper for performance optimizations in bulk operations.</param>
        /// <returns>The Umb macro value (JSON).</returns>
        public static string FromArtifact(this IMacroParser macroParser, string value, IContextCache contextCache)
        {
            // A parser lacking IMacroParser2 falls back to the cacheless FromArtifact; the
            // contextCache argument is then ignored rather than rejected.
            var macroParser2 = macroParser as IMacroParser2;
            if (macroParser2 is null)
                return macroParser.FromArtifact(value);

            return macroParser2.FromArtifact(value, contextCache);
        }

        /// <summary>
        /// Parses a value using a mapping to pull dependencies or replaces the ids with UDI's.
        /// </summary>
        /// <param name="macroParser">The <see cref="IMacroParser"/> instance.</param>
        /// <param name="value">The value to parse.</param>
        /// <param name="editorAlias">The property value editor alias.</param>
        /// <param name="dependencies">A collection to which the parser can add dependencies.</param>
        /// <param name="direction">The replace direction.</param>
        /// <param name="contextCache">A <see cref="IContextCache"/> helper for performance optimizations in bulk operations.</param>
        /// <returns>
        /// The new parsed property value.
        /// </returns>
        public static string ReplaceAttributeValue(this IMacroParser macroParser, string value, string editorAlias, ICollection<Umbraco.Core.Udi> dependencies, Direction direction, IContextCache contextCache)
        {
            // Same dispatch as ToArtifact: the cache is forwarded only when the parser implements
            // IMacroParser2, otherwise the older four-argument overload runs without it.
            var macroParser2 = macroParser as IMacroParser2;
            if (macroParser2 is null)
                return macroParser.ReplaceAttributeValue(value, editorAlias, dependencies, direction);

            // The dependencies collection is passed through unchanged in both branches, so the
            // parser adds to the caller's collection either way.
            return macroParser2.ReplaceAttributeValue(value, editorAlias, dependencies, direction, contextCache);
        }
    }
}
