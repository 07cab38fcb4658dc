/*
 * Resolves the value connector for a property type, using a dictionary keyed by property editor
 * alias with "*" as the fallback entry. Results are cached by property type key in an index. The
 * index is cleared for a type's property types whenever a content, media or member type is saved
 * or deleted. A later Get then resolves those property types again from their current editor
 * alias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Core.Services.Implement;

namespace Umbraco.Deploy.Connectors.ValueConnectors.Services
{
    /// <summary>
    /// Represents a list of <see cref="IValueConnector"/>.
    /// </summary>
    public class ValueConnectorCollection : BuilderCollectionBase<IValueConnector>
    {
        /// <summary>
        /// Editor alias to connector, supplied by the builder; this class only reads it.
        /// </summary>
        private readonly Dictionary<string, IValueConnector> _connectors;
        /// <summary>
        /// Cache from property type key to its resolved connector, used as its own lock object.
        /// </summary>
        private readonly Dictionary<Guid, IValueConnector> _index;

        /// <summary>
        /// Initializes a new instance of the <see cref="ValueConnectorCollection"/> class.
        /// </summary>
        /// <param name="connectors">Connectors.</param>
        /// <remarks>This collection is created by the <see cref="ValueConnectorCollectionBuilder"/>.</remarks>
        public ValueConnectorCollection(Dictionary<string, IValueConnector> connectors)
            : base(connectors.Values)
        {
            _connectors = connectors;
            _index = new Dictionary<Guid, IValueConnector>();

            // Saving a type may change a property's editor alias, so its cached connectors are
            // dropped.
            ContentTypeService.Saved += (sender, args) => ClearIndex(args.SavedEntities);
            ContentTypeService.Deleted += (sender, args) => ClearIndex(args.DeletedEntities);

            MediaTypeService.Saved += (sender, args) => ClearIndex(args.SavedEntities);
            MediaTypeService.Deleted += (sender, args) => ClearIndex(args.DeletedEntities);

            MemberTypeService.Saved += (sender, args) => ClearIndex(args.SavedEntities);
            MemberTypeService.Deleted += (sender, args) => ClearIndex(args.DeletedEntities);
        }

        private void ClearIndex(IEnumerable<IContentTypeComposition> contentTypes)
        {
            lock (_index)
            {
                // CompositionPropertyTypes includes inherited property types as well as the type's
                // own. Removing a key that was never cached does nothing.
                foreach (var propertyTypeKey in contentTypes.SelectMany(x => x.CompositionPropertyTypes.Select(y => y.Key)))
                    _index.Remove(propertyTypeKey);
            }
        }

        /// <summary>
        /// Gets the connector corresponding to a property type.
        /// </summary>
        /// <param name="propertyType">The property type.</param>
        /// <returns>The connector corresponding to the specified property type.</returns>
        public IValueConnector Get(PropertyType propertyType)
        {
            lock (_index)
            {
                // The lock is released before the alias lookup. Two callers may then both resolve
                // the same key and store the same connector.
                if (_index.ContainsKey(propertyType.Key))
                    return _index[propertyType.Key];
            }

            var editorAlias = propertyType.PropertyEditorAlias;
            IValueConnector connector;
            // For example, an alias with no entry uses the "*" connector if one exists. If neither
            // is present, the lookup throws and nothing is cached.
            if (_connectors.TryGetValue(editorAlias, out connector) == false && _connectors.TryGetValue("*", out connector) == false)
                throw new NotSupportedException($"No connector was found for editor alias \"{editorAlias}\" for property type alias \"{propertyType.Alias}\" and no default connector was found.");

            lock (_index)
                _index[propertyType.Key] = connector;
            return connector;
        }
    }
}
