using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;

namespace Umbraco.Deploy.Connectors.ValueConnectors.Services
{
    /// <summary>
    /// Represents a builder for collections of <see cref="IValueConnector"/>.
    /// </summary>
    public class ValueConnectorCollectionBuilder : LazyCollectionBuilderBase<ValueConnectorCollectionBuilder, ValueConnectorCollection, IValueConnector>
    {
        private readonly Dictionary<string, Type> _bindings = new Dictionary<string, Type>();
        private readonly Dictionary<string, IValueConnector> _customs = new Dictionary<string, IValueConnector>();

        /// <summary>
        /// Gets the builder instance.
        /// </summary>
        protected override ValueConnectorCollectionBuilder This => this;

        public ValueConnectorCollectionBuilder Bind<TConnector>(string propertyEditorAlias)
            where TConnector : IValueConnector
        {
            // Recorded at configure time and applied in CreateCollection, where it replaces
            // whatever connector claims this alias through its attributes.
            Configure(_ => _bindings[propertyEditorAlias] = typeof(TConnector));
            return this;
        }

        public ValueConnectorCollectionBuilder Bind(Type typeofConnector, string propertyEditorAlias)
        {
            if (!typeof(IValueConnector).IsAssignableFrom(typeofConnector))
                throw new ArgumentException("Type does not implement IValueConnector.", nameof(typeofConnector));
            Configure(_ => _bindings[propertyEditorAlias] = typeofConnector);
            return this;
        }

        /// <summary>
        /// Storing null rather than removing the key keeps the alias present so CreateCollection
        /// skips it, leaving no connector for that alias even if a registered type claims it.
        /// </summary>
        public ValueConnectorCollectionBuilder Unbind(string propertyEditorAlias)
        {
            Configure(_ => _bindings[propertyEditorAlias] = null);
            return this;
        }

        public ValueConnectorCollectionBuilder Unbind<TConnector>()
            where TConnector : IValueConnector
        {
            Configure(_ =>
            {
                // remove all keys associated with that connector
                // unbinding a connector that's not been bound = no-op
                var typeofConnector = typeof(TConnector);
                // Keys are copied to an array first because removing from the dictionary while
                // enumerating it would throw.
                foreach (var key in _bindings.Where(kvp => kvp.Value == typeofConnector).Select(kvp => kvp.Key).ToArray())
                    _bindings.Remove(key);
            });
            return this;
        }

        public ValueConnectorCollectionBuilder Unbind(Type typeofConnector)
        {
            if (!typeof(IValueConnector).IsAssignableFrom(typeofConnector))
                throw new ArgumentException("Type does not implement IValueConnector.", nameof(typeofConnector));
            Configure(_ =>
            {
                // remove all keys associated with that connector
                // unbinding a connector that's not been bound = no-op
                foreach (var key in _bindings.Where(kvp => kvp.Value == typeofConnector).Select(kvp => kvp.Key).ToArray())
                    _bindings.Remove(key);
            });
            return this;
        }

        /// <summary>
        /// Custom connectors are added after bindings in CreateCollection, so they override both
        /// bound and attribute-declared connectors for the alias.
        /// </summary>
        public void AddCustom(string editorAlias, Func<object, PropertyType, ICollection<ArtifactDependency>, string> toArtifact, Func<string, PropertyType, object, string> fromArtifact)
        {
            Configure(_ => _customs[editorAlias] = new CustomValueConnector(toArtifact, fromArtifact));
        }

        public void AddCustom(IEnumerable<string> editorAliases, Func<object, PropertyType, ICollection<ArtifactDependency>, string> toArtifact, Func<string, PropertyType, object, string> fromArtifact)
        {
            Configure(_ =>
            {
                // One instance is shared by all the given aliases.
                var custom = new CustomValueConnector(toArtifact, fromArtifact);
                foreach (var editorAlias in editorAliases)
                    _customs[editorAlias] = custom;
            });
        }

        // override so bindings 'win' over inherited connectors from registered collections
        public override ValueConnectorCollection CreateCollection(IFactory factory)
        {
            var result = new Dictionary<string, IValueConnector>();

            // get default connectors: the types can be registered with no explicit alias,
            // in which case the alias/property editor is assumed to match the attributes.
            var types = CreateItems(factory).ToDictionary(x => x.GetType(), x => x);
            var connectors = new Dictionary<string, Type>();
            foreach (var typeAndConnector in types)
                foreach (var alias in typeAndConnector.Value.PropertyEditorAliases)
                    connectors[alias] = typeAndConnector.Key;

            // override with the bound types, but do not add the not-bound types
            // we may be unbinding connectors, and that may result in zero connectors for an alias,
            // so it is important that we do not add anything else unless we have consumed the bindings
            foreach (var binding in _bindings)
                connectors[binding.Key] = binding.Value;

            foreach (var connector in connectors)
            {
                if (connector.Value == null)
                    continue; // skip unbinding

                IValueConnector value;
                // A bound type must also be registered as a collection item; binding a type that
                // was never added throws here.
                if (!types.TryGetValue(connector.Value, out value))
                    throw new InvalidOperationException("Could not get items from collection.");
                result[connector.Key] = value;
            }

            // Customs are applied last and are not affected by Unbind.
            foreach (var custom in _customs)
                result[custom.Key] = custom.Value;

            return new ValueConnectorCollection(result);
        }
    }
}
