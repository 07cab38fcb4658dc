using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides rich text editor macros parser.
    /// </summary>
    /// <remarks>
    /// <para>This interface can be implemented to support dependency injection, but should not be used for other purposes.</para>
    /// </remarks>
    public interface IMacroParser2 : Umbraco.Core.Deploy.IMacroParser
    {
        /// <summary>
        /// Converts a value to artifact UDI.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The artifact UDI.</returns>
        /// <remarks>
        /// <para>Inserts artifact UDIs in the value instead of local UDIs.</para>
        /// </remarks>
        string ToArtifact(string value, ICollection<Udi> dependencies, IContextCache contextCache);

        /// <summary>
        /// Converts an artifact UDI to value.
        /// </summary>
        /// <param name="value">The artifact UDI.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The value.</returns>
        /// <remarks>
        /// <para>Inserts local UDIs in the value instead of artifact UDIs. When dependencies are missing,
        /// URLs are inserted instead of UDIs.</para>
        /// </remarks>
        string FromArtifact(string value, IContextCache contextCache);

        /// <summary>
        /// Replaces attribute value UDIs.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="editorAlias">The editor alias of the attribute.</param>
        /// <param name="dependencies">Dependencies. Applies only on <see cref="Direction.ToArtifact"/>.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The resulting value.</returns>
        /// <remarks>
        /// <para>If the specified editor alias is not a Umbraco.Deploy connector, no value is returned.</para>
        /// </remarks>
        string ReplaceAttributeValue(string value, string editorAlias, ICollection<Udi> dependencies, Direction direction, IContextCache contextCache);
    }
}
