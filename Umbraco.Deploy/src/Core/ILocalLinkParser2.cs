using System.Collections.Generic;
using Umbraco.Core;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a replacer for local link UDI attributes.
    /// </summary>
    /// <remarks>
    /// <para>This interface can be implemented to support dependency injection, but should not be used for other purposes.</para>
    /// </remarks>
    public interface ILocalLinkParser2 : Umbraco.Core.Deploy.ILocalLinkParser
    {
        /// <summary>
        /// Converts a value to artifact UDI.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The artifact UDI.</returns>
        string ToArtifact(string value, ICollection<Udi> dependencies, IContextCache contextCache);

        /// <summary>
        /// Converts an artifact UDI to value.
        /// </summary>
        /// <param name="value">The artifact UDI.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The value.</returns>
        string FromArtifact(string value, IContextCache contextCache);
    }
}
