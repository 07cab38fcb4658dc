/*
 * Builds the alias-to-connector map behind PreValueConnectorCollection. Bind, Unbind and AddCustom
 * pass actions to Configure, and those actions record into two dictionaries. CreateCollection maps
 * each alias a created connector declares to that connector's type. Explicit bindings then
 * override those mappings, and custom delegate connectors override everything. A later call for
 * the same alias overwrites an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LightInject;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.DI;

namespace Umbraco.Deploy.PreValueConnectors
{
    /// <summary>
    /// Represents the prevalue connector collection builder.
    /// </summary>
    internal class PreValueConnectorCollectionBuilder : LazyCollectionBuilderBase<PreValueConnectorCollectionBuilder, PreValueConnectorCollection, IPreValueConnector>
    {
        /// <summary>
        /// Explicit alias-to-type bindings. A null type marks an alias as unbound, which drops it
        /// from the final map even when a created connector declares it.
        /// </summary>
        private readonly Dictionary<string, Type> _bindings = new Dictionary<string, Type>();
        /// <summary>
        /// Delegate-based connectors keyed by alias. They win over both declared and bound
        /// mappings.
        /// </summary>
        private readonly Dictionary<string, IPreValueConnector> _customs = new Dictionary<string, IPreValueConnector>();

        public PreValueConnectorCollectionBuilder(IServiceContainer container)
            : base(container)
        { }

        protected override PreValueConnectorCollectionBuilder This => this;

        public PreValueConnectorCollectionBuilder Bind<TConnector>(string propertyEditorAlias)
            where TConnector : IPreValueConnector
        {
            Configure(_ => _bindings[propertyEditorAlias] = typeof(TConnector));
            return this;
        }

        public PreValueConnectorCollectionBuilder Unbind(string propertyEditorAlias)
        {
            // Storing null rather than removing the key is what lets Unbind override an alias a
            // connector declares.
            Configure(_ => _bindings[propertyEditorAlias] = null);
            return this;
        }

        public void AddCustom(string editorAlias, Func<IDictionary<string, string>, ICollection<ArtifactDependency>, IDictionary<string, string>> toDeploy,
            Func<IDictionary<string, string>, IDictionary<string, string>> toLocal)
        {
            Configure(_ =>
            {
                _customs[editorAlias] = new CustomPreValueConnector(toDeploy, toLocal);
            });
        }

        public void AddCustom(IEnumerable<string> editorAliases, Func<IDictionary<string, string>, ICollection<ArtifactDependency>, IDictionary<string, string>> toDeploy,
            Func<IDictionary<string, string>, IDictionary<string, string>> toLocal)
        {
            Configure(_ =>
            {
                // A single CustomPreValueConnector instance is shared by all the given aliases.
                var connector = new CustomPreValueConnector(toDeploy, toLocal);
                foreach (var editorAlias in editorAliases)
                    _customs[editorAlias] = connector;
            });
        }

        public override PreValueConnectorCollection CreateCollection()
        {
            // Keyed by alias, so one connector instance can serve several aliases.
            var connectors = new Dictionary<string, IPreValueConnector>();

            // get all connectors
            var byType = CreateItems().ToDictionary(x => x.GetType(), x => x);

            // aliases being mapped by type
            var mapByType = new Dictionary<string, Type>();

            // register all connectors
            foreach (var connector in byType)
                foreach (var alias in connector.Value.PropertyEditorAliases)
                    mapByType[alias] = connector.Key;

            // override with explicit mappings
            foreach (var binding in _bindings)
                mapByType[binding.Key] = binding.Value;

            // For example, say a created connector declares "*" and "a", with Bind<T>("b") and
            // Unbind("a"). The result maps "*" to that connector, "b" to the T instance, and omits
            // "a".
            foreach (var mapping in mapByType)
            {
                if (mapping.Value == null) continue;
                // Bindings resolve only to connector instances returned by CreateItems. Binding an
                // alias to a type that isn't among them makes the whole build fail.
                if (!byType.TryGetValue(mapping.Value, out var connector))
                    throw new InvalidOperationException("Could not get items from collection.");
                connectors[mapping.Key] = connector;
            }

            // override with customs
            foreach (var custom in _customs)
                connectors[custom.Key] = custom.Value;

            return new PreValueConnectorCollection(connectors);
        }
    }
}
