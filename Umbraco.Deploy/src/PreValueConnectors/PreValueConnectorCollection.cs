using System;
using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.DI;

namespace Umbraco.Deploy.PreValueConnectors
{
    /// <summary>
    /// Represents the prevalue connector collection.
    /// </summary>
    public class PreValueConnectorCollection : BuilderCollectionBase<IPreValueConnector>
    {
        private readonly Dictionary<string, IPreValueConnector> _connectors;

        public PreValueConnectorCollection(Dictionary<string, IPreValueConnector> connectors)
            : base(connectors.Values)
        {
            _connectors = connectors;
        }

        /// <summary>
        /// Gets the connector for a specified property editor alias.
        /// </summary>
        /// <param name="editorAlias">The property editor alias.</param>
        /// <returns>The connector for the specified property editor alias, or the default connector if none is registered for the alias.</returns>
        public IPreValueConnector Get(string editorAlias)
        {
            // An exact alias match wins; "*" is only consulted when the alias itself is
            // unregistered.
            if (_connectors.TryGetValue(editorAlias, out var connector) || _connectors.TryGetValue("*", out connector))
                return connector;
            // Only reached when an Unbind or an empty registration left no "*" entry.
            throw new NotSupportedException($"No connector was found for editor alias \"{editorAlias}\" and no default connector was found.");
        }
    }
}
