using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Adds backward compatibility extensions to service connectors.
    /// </summary>
    public static class ServiceConnectorExtensions
    {
        /// <summary>
        /// Gets the artifact corresponding to the Umbraco entity represented by an Udi.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="udi">The Udi of the Umbraco entity.</param>
        /// <param name="contextCache">Deploy context cache.</param>
        /// <returns>The artifact corresponding to the Umbraco entity represented by the Udi.</returns>
        /// <remarks>
        /// <para>The Udi provided by "id" (in the query string) has been parsed into an unqualified Udi before
        /// being passed to the method.Think of it as if the test is for the type of entity so the WorldUdiType and
        /// Guid components are not needed by the connector.</para>
        /// <para>Calls GetArtifact with a context cache when the connector is IServiceConnector2.</para>
        /// </remarks>
        public static IArtifact GetArtifact(this IServiceConnector connector, Udi udi, IContextCache contextCache)
        {
            // Older connectors get GetArtifact without the cache. The udi is passed exactly as
            // received.
            if (!(connector is IServiceConnector2 connector2))
                return connector.GetArtifact(udi);

            // Callers must type the argument as Udi. A Udi held in an object variable binds to the
            // entity overload instead.
            return connector2.GetArtifact(udi, contextCache);
        }

        /// <summary>
        /// Gets the artifact corresponding to an Umbraco entity.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="entity">The entity.</param>
        /// <param name="contextCache">Deploy context cache.</param>
        /// <returns></returns>
        /// <remarks>Calls GetArtifact with a context cache when the connector is IServiceConnector2.</remarks>
        public static IArtifact GetArtifact(this IServiceConnector connector, object entity, IContextCache contextCache)
        {
            // For the entity overload, connectors without IServiceConnector2 also lose the context
            // cache.
            if (!(connector is IServiceConnector2 connector2))
                return connector.GetArtifact(entity);

            return connector2.GetArtifact(entity, contextCache);
        }
    }
}
