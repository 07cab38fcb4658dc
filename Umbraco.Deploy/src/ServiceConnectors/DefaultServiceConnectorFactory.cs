using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Implements <see cref="IServiceConnectorFactory"/>. Maps connectors to UDI entity
    /// types, and throws if several connectors are mapped to a single UDI entity type.
    /// </summary>
    public class DefaultServiceConnectorFactory : IServiceConnectorFactory
    {
        /// <summary>
        /// One connector per UDI entity type; a connector can serve several types through several
        /// UdiDefinition attributes.
        /// </summary>
        private readonly Dictionary<string, IServiceConnector> _connectors = new Dictionary<string, IServiceConnector>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultServiceConnectorFactory" /> class.
        /// </summary>
        /// <param name="connectors">The service connectors.</param>
        public DefaultServiceConnectorFactory(ServiceConnectorCollection connectors)
        {
            if (connectors == null) throw new ArgumentNullException(nameof(connectors));

            foreach (var connector in connectors)
            {
                // Only attributes declared on the connector's own class count, since inherit is
                // false; a connector with none is never reachable.
                var attributes = connector.GetType().GetCustomAttributes<UdiDefinitionAttribute>(false);
                foreach (var attribute in attributes)
                {
                    var entityType = attribute.EntityType;
                    // A second connector for the same entity type stops construction instead of
                    // silently replacing the first.
                    if (_connectors.ContainsKey(entityType))
                        throw new AmbigiousMatchException($"Duplicate IServiceConnector for \"{entityType}\": " + $"{_connectors[entityType].GetType().FullName} is already registered, cannot register {connector.GetType().FullName}.");
                    _connectors[entityType] = connector;
                }
            }
        }

        /// <inheritdoc/>
        public IServiceConnector GetConnector(string entityType)
        {
            if (_connectors.TryGetValue(entityType, out var connector))
                return connector;
            // An unmapped entity type throws rather than returning null, so callers never receive
            // a null connector.
            throw new NotSupportedException($"No connector registered for entity type \"{entityType}\".");
        }
    }
}
