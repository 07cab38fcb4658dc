/*
 * Collects connector registrations and turns them into an alias-to-connector map. Registrations
 * come from three sources: aliases declared by the created connector items, explicit Bind and
 * Unbind calls, and AddCustom delegates. CreateCollection applies these sources in that order, so
 * each later source overrides the earlier one for the same alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors.Services
{
    public class DataTypeConfigurationConnectorCollectionBuilder :
        LazyCollectionBuilderBase<DataTypeConfigurationConnectorCollectionBuilder, DataTypeConfigurationConnectorCollection, IDataTypeConfigurationConnector>
    {
        /// <summary>
        /// Custom delegate-based connectors by alias. They are applied last, so they win even over
        /// Unbind.
        /// </summary>
        private readonly Dictionary<string, IDataTypeConfigurationConnector> _customs = new Dictionary<string, IDataTypeConfigurationConnector>();
        /// <summary>
        /// Explicit alias-to-type bindings. A null value, written by Unbind, removes the alias.
        /// </summary>
        private readonly Dictionary<string, Type> _bindings = new Dictionary<string, Type>();

        protected override DataTypeConfigurationConnectorCollectionBuilder This => this;

        public DataTypeConfigurationConnectorCollectionBuilder Bind<TConnector>(string propertyEditorAlias)
            where TConnector : IDataTypeConfigurationConnector
        {
            // A later Bind or Unbind for the same alias replaces the earlier one.
            Configure(_ => _bindings[propertyEditorAlias] = typeof(TConnector));
            return this;
        }

        public DataTypeConfigurationConnectorCollectionBuilder Unbind(string propertyEditorAlias)
        {
            // Stores null instead of removing the key, so the null overrides an alias that a
            // connector declares itself.
            Configure(_ => _bindings[propertyEditorAlias] = null);
            return this;
        }

        public void AddCustom(string editorAlias, Func<IDataType, ICollection<ArtifactDependency>, string> toArtifact, Func<IDataType, string, object> fromArtifact)
        {
            Configure(_ => _customs[editorAlias] = new CustomDataTypeConfigurationConnector(toArtifact, fromArtifact));
        }

        public void AddCustom(IEnumerable<string> editorAliases, Func<IDataType, ICollection<ArtifactDependency>, string> toArtifact, Func<IDataType, string, object> fromArtifact)
        {
            Configure(_ =>
            {
                // One connector instance is shared by all aliases. The alias sequence is
                // enumerated when the callback runs, not when AddCustom is called.
                var connector = new CustomDataTypeConfigurationConnector(toArtifact, fromArtifact);
                foreach (var editorAlias in editorAliases) _customs[editorAlias] = connector;
            });
        }

        public override DataTypeConfigurationConnectorCollection CreateCollection(IFactory factory)
        {
            // Example: connector A declares "x" and "y", Unbind("y") and AddCustom("z") are
            // called, and the result is {x: A, z: custom}.
            var dictionary = new Dictionary<string, IDataTypeConfigurationConnector>();

            // create items and get factory-registered connectors
            var items = CreateItems(factory).ToDictionary(x => x.GetType(), x => x);

            // create a dictionary builder
            var bindings = new Dictionary<string, Type>();

            // get factory-registered bindings from factory-registered connectors
            foreach (var (itemType, connector) in items)
            {
                // Items are keyed by runtime type, so later items overwrite earlier ones for an
                // alias two items both declare.
                foreach (var alias in connector.PropertyEditorAliases)
                    bindings[alias] = itemType;
            }

            // then bind
            foreach (var kvp in _bindings)
                bindings[kvp.Key] = kvp.Value;

            // then instanciate the bindings
            foreach (var kvp in bindings)
            {
                if (kvp.Value is null) continue;
                // Bind must name a type that is actually among the created items; otherwise this
                // throws.
                if (!items.TryGetValue(kvp.Value, out var connector))
                    throw new InvalidOperationException("Could not get items from collection.");
                dictionary[kvp.Key] = connector;
            }

            // then register the customs
            foreach (var (k, v) in _customs)
                dictionary[k] = v;

            return new DataTypeConfigurationConnectorCollection(dictionary);
        }
    }
}
