using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Represents a Umbraco.Deploy v2 service connector.
    /// </summary>
    /// <remarks>
    /// <para>This interface can be implemented to support dependency injection, but should not be used for other purposes.</para>
    /// </remarks>
    public interface IServiceConnector2 : Umbraco.Core.Deploy.IServiceConnector, IDiscoverable
    {
        /// <summary>
        /// Gets an artifact corresponding to a Udi (can be null).
        /// </summary>
        /// <returns>The artifact corresponding to the Udi, or null if it cannot be resolved.</returns>
        IArtifact GetArtifact(Udi udi, IContextCache contextCache);

        /// <summary>
        /// Gets an artifact corresponding to an entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The corresponding artifact.</returns>
        IArtifact GetArtifact(object entity, IContextCache contextCache);
    }
}
