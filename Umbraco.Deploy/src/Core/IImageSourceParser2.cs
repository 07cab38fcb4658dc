using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a replacer for image URL attributes.
    /// </summary>
    /// <remarks>
    /// <para>This interface can be implemented to support dependency injection, but should not be used for other purposes.</para>
    /// </remarks>
    public interface IImageSourceParser2 : Umbraco.Core.Deploy.IImageSourceParser
    {
        /// <summary>
        /// Converts a value to artifact URL (UDI added into query string).
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The artifact URL.</returns>
        string ToArtifact(string value, ICollection<Udi> dependencies, IContextCache contextCache);

        /// <summary>
        /// Converts an artifact URL to value.
        /// </summary>
        /// <param name="value">The artifact URL.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The value.</returns>
        string FromArtifact(string value, IContextCache contextCache);
    }
}
