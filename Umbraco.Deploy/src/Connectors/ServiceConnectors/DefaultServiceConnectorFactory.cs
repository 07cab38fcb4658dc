/*
 * Maps each entity type to the single service connector that declares it. When constructed, it
 * reads every UdiDefinitionAttribute on each connector in the collection, and GetConnector then
 * looks up that map by entity type string. A duplicate declaration fails construction, and an
 * unknown type fails the lookup.
 */
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
    /// Caches IServiceConnector instances by entity type.
    /// </summary>
    public class DefaultServiceConnectorFactory : IServiceConnectorFactory
    {
        private readonly Dictionary<string, IServiceConnector> _connectors = new Dictionary<string, IServiceConnector>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultServiceConnectorFactory"/> class with a collection of connectors.
        /// </summary>
        public DefaultServiceConnectorFactory(ServiceConnectorCollection connectors)
        {
            foreach (var connector in connectors)
            {
                // Only attributes declared on the connector's own class are read, not inherited
                // ones, and one connector may declare several entity types.
                var attrs = connector.GetType().GetCustomAttributes<UdiDefinitionAttribute>(false);
                foreach (var attr in attrs)
                {
                    var entityType = attr.EntityType;
                    // Two connectors that declare the same entity type stop construction with
                    // AmbigiousMatchException, naming both classes.
                    if (_connectors.ContainsKey(entityType))
                        throw new AmbigiousMatchException($"Duplicate IServiceConnector for \"{entityType}\": "
                            + $"{_connectors[entityType].GetType().FullName} is already registered, cannot register {connector.GetType().FullName}.");
                    _connectors[entityType] = connector;
                }
            }
        }

        /// <summary>
        /// Gets a connector.
        /// </summary>
        public IServiceConnector GetConnector(string entityType)
        {
            // An entity type that no connector declares throws NotSupportedException instead of
            // returning null.
            if (_connectors.TryGetValue(entityType, out var connector))
                return connector;
            throw new System.NotSupportedException($"No connector registered for entity type \"{entityType}\".");
        }
    }
}
