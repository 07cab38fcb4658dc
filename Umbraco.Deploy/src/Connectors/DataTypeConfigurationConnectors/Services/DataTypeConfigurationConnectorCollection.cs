/*
 * Holds the data type configuration connectors keyed by property editor alias. A lookup falls back
 * to the connector registered under "*" when no exact alias is found.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors.Services
{
    public class DataTypeConfigurationConnectorCollection : BuilderCollectionBase<IDataTypeConfigurationConnector>
    {
        private readonly Dictionary<string, IDataTypeConfigurationConnector> _connectors;

        public DataTypeConfigurationConnectorCollection(Dictionary<string, IDataTypeConfigurationConnector> connectors)
            : base(connectors.Values)
        {
            _connectors = connectors;
        }

        // ReSharper disable once ArrangeAccessorOwnerBody
        public IDataTypeConfigurationConnector this[string editorAlias]
        {
            get
            {
                // Keys are compared with the dictionary's own comparer. Example: a missing alias
                // with a "*" entry returns that default; with neither present,
                // NotSupportedException is thrown.
                if (!_connectors.TryGetValue(editorAlias, out var connector)
                    && !_connectors.TryGetValue("*", out connector))
                {
                    throw new NotSupportedException($"No connector was found for editor alias \"{editorAlias}\" and no default connector was found.");
                }

                return connector;
            }
        }
    }
}
