/*
 * Resolves the value connector for a property type from a dictionary keyed by property editor
 * alias, falling back to the "*" entry. Results are cached per property type Guid. Cache entries
 * are removed when content, media or member types are saved or deleted, through static service
 * events that the constructor subscribes to. The cache is guarded by a lock, while the connector
 * dictionary is only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.DI;

// ReSharper disable once CheckNamespace
namespace Umbraco.Deploy.ValueConnectors
{
    public class ValueConnectorCollection : BuilderCollectionBase<IValueConnector>
    {
        private readonly Dictionary<string, IValueConnector> _connectors;
        private readonly Dictionary<Guid, IValueConnector> _index;

        public ValueConnectorCollection(Dictionary<string, IValueConnector> connectors)
            : base(connectors.Values)
        {
            _connectors = connectors;

            _index = new Dictionary<Guid, IValueConnector>();
            // These are static events, so each new collection instance adds its own set of
            // handlers.
            ContentTypeService.SavedContentType += (sender, args) => ClearIndex(args.SavedEntities);
            ContentTypeService.DeletedContentType += (sender, args) => ClearIndex(args.DeletedEntities);
            ContentTypeService.SavedMediaType += (sender, args) => ClearIndex(args.SavedEntities);
            ContentTypeService.DeletedMediaType += (sender, args) => ClearIndex(args.DeletedEntities);
            MemberTypeService.Saved += (sender, args) => ClearIndex(args.SavedEntities);
            MemberTypeService.Deleted += (sender, args) => ClearIndex(args.DeletedEntities);
        }

        private void ClearIndex(IEnumerable<IContentTypeComposition> contentTypes)
        {
            // CompositionPropertyTypes includes the property types inherited from compositions, so
            // their cached entries are cleared as well.
            var keys = contentTypes.SelectMany(x => x.CompositionPropertyTypes.Select(y => y.Key));
            lock (_index)
                foreach (var key in keys)
                    _index.Remove(key);
        }

        public IValueConnector Get(PropertyType propertyType)
        {
            IValueConnector cached;
            // The lock is released between this lookup and the store below, so two threads can
            // resolve the same key at once; both store the same connector because resolution
            // depends only on the alias.
            lock (_index)
                if (_index.TryGetValue(propertyType.Key, out cached))
                    return cached;

            var alias = propertyType.PropertyEditorAlias;
            IValueConnector connector;
            // An alias with no exact entry, for example a custom editor, uses the "*" connector
            // when one is registered.
            if (!_connectors.TryGetValue(alias, out connector))
                if (!_connectors.TryGetValue("*", out connector))
                    throw new NotSupportedException($"No connector was found for editor alias \"{alias}\" for "
                        + $"property type alias \"{propertyType.Alias}\" and no default connector was found.");

            lock (_index)
                _index[propertyType.Key] = connector;
            return connector;
        }
    }
}
