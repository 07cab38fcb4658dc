// Stand-in for the host CMS: what the document, media and member type services share: the types kept as
// umbracoNode rows with their schema as json, their property groups and types in cmsPropertyTypeGroup and
// cmsPropertyType (which give them their ids), their containers, and the events they raise.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services.Changes;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Keeps the content types of one kind.
    /// </summary>
    /// <typeparam name="TService">The interface of the service, the sender of its events.</typeparam>
    /// <typeparam name="TItem">The kind of content type.</typeparam>
    public abstract class ContentTypeServiceBase<TService, TItem>
        where TService : class
        where TItem : class, IContentTypeComposition
    {
        private readonly IScopeProvider _scopeProvider;

        protected ContentTypeServiceBase(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public static event TypedEventHandler<TService, SaveEventArgs<TItem>> Saved;

        public static event TypedEventHandler<TService, DeleteEventArgs<TItem>> Deleted;

        public static event TypedEventHandler<TService, MoveEventArgs<TItem>> Moved;

        /// <summary>
        /// Raised after a save with the types that changed: the saved type, and the types composed of it.
        /// </summary>
        public static event TypedEventHandler<TService, ContentTypeChange<TItem>.EventArgs> Changed;

        public static event TypedEventHandler<TService, SaveEventArgs<EntityContainer>> SavedContainer;

        public static event TypedEventHandler<TService, DeleteEventArgs<EntityContainer>> DeletedContainer;

        /// <summary>
        /// Gets the node object type of the types.
        /// </summary>
        protected abstract Guid ObjectType { get; }

        /// <summary>
        /// Creates an empty type.
        /// </summary>
        protected abstract TItem Create(int parentId);

        /// <summary>
        /// Writes what a kind of type holds beyond the common schema.
        /// </summary>
        private protected virtual void WriteExtra(TItem item, ContentTypeData data)
        { }

        /// <summary>
        /// Reads what a kind of type holds beyond the common schema.
        /// </summary>
        private protected virtual void ReadExtra(TItem item, ContentTypeData data)
        { }

        private TService Sender => this as TService;

        public TItem Get(int id)
            => Read(db => Build(db, NodeStore.Get(db, id, ObjectType), new Dictionary<int, TItem>()));

        public TItem Get(Guid key)
            => Read(db => Build(db, NodeStore.Get(db, key, ObjectType), new Dictionary<int, TItem>()));

        public TItem Get(string alias)
            => GetAll().FirstOrDefault(x => string.Equals(x.Alias, alias, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Gets the types of the given ids, or every type when none is given.
        /// </summary>
        public IEnumerable<TItem> GetAll(params int[] ids)
            => Read(db =>
            {
                var cache = new Dictionary<int, TItem>();
                return NodeStore.GetAll(db, ObjectType)
                    .Where(x => ids == null || ids.Length == 0 || ids.Contains(x.NodeId))
                    .Select(x => Build(db, x, cache))
                    .ToList();
            });

        /// <summary>
        /// Gets the types directly under a type.
        /// </summary>
        public IEnumerable<TItem> GetChildren(int id)
            => Read(db =>
            {
                var cache = new Dictionary<int, TItem>();
                return NodeStore.GetChildren(db, id, ObjectType).Select(x => Build(db, x, cache)).ToList();
            });

        /// <summary>
        /// Saves a type: its node, the ids of its new property groups and types, and its schema; raises
        /// <see cref="Changed"/> then <see cref="Saved"/>.
        /// </summary>
        /// <exception cref="DuplicateNameException">Another type of the kind has the alias.</exception>
        public void Save(TItem item, int userId = -1)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (string.IsNullOrWhiteSpace(item.Alias)) throw new ArgumentException("Cannot save a type without an alias.", nameof(item));
            // A blank name takes the alias here, whereas Umbraco's content type services throw an
            // ArgumentException when asked to save an item with an empty name.
            if (string.IsNullOrWhiteSpace(item.Name)) item.Name = item.Alias;

            // This stub raises no cancellable Saving event before writing, whereas Umbraco raises
            // one and returns without saving when a handler cancels it.
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                var all = NodeStore.GetAll(db, ObjectType)
                    .Select(x => (Node: x, Data: SchemaNodes.GetData<ContentTypeData>(db, x.NodeId) ?? new ContentTypeData()))
                    .ToList();
                if (all.Any(x => x.Node.NodeId != item.Id && string.Equals(x.Data.Alias, item.Alias, StringComparison.OrdinalIgnoreCase)))
                    throw new DuplicateNameException($"The alias \"{item.Alias}\" is already used by another type.");
                foreach (var composition in item.ContentTypeComposition)
                {
                    if (!composition.HasIdentity || all.All(x => x.Node.NodeId != composition.Id))
                        throw new InvalidOperationException($"The composition \"{composition.Alias}\" of \"{item.Alias}\" is not saved.");
                }

                var old = item.HasIdentity ? all.FirstOrDefault(x => x.Node.NodeId == item.Id).Data : null;
                item.UpdateDate = DateTime.Now;
                if (old == null) item.CreatorId = userId;
                SchemaNodes.Save(db, item, ObjectType, userId);
                SavePropertyIds(db, item);
                var data = ToData(item);
                // The schema (alias, icon, flags, variations, compositions, allowed types, groups)
                // is kept here as json beside the node, whereas Umbraco keeps it in rows of
                // cmsContentType and its composition and allowed-type tables.
                SchemaNodes.SaveData(db, item.Id, data);

                var changeType = old == null ? ContentTypeChangeTypes.Create
                    : IsMainChange(old, data) ? ContentTypeChangeTypes.RefreshMain
                    : ContentTypeChangeTypes.RefreshOther;
                var changes = new List<ContentTypeChange<TItem>> { new ContentTypeChange<TItem>(item, changeType) };
                var cache = new Dictionary<int, TItem> { [item.Id] = item };
                foreach (var dependent in GetComposedOf(all.Where(x => x.Node.NodeId != item.Id).ToList(), item.Id))
                {
                    changes.Add(new ContentTypeChange<TItem>(Build(db, dependent, cache),
                        changeType == ContentTypeChangeTypes.RefreshMain ? ContentTypeChangeTypes.RefreshMain : ContentTypeChangeTypes.RefreshOther));
                }

                NodeStore.Raise(scope, Changed, Sender, new ContentTypeChange<TItem>.EventArgs(changes), nameof(Changed));
                NodeStore.Raise(scope, Saved, Sender, new SaveEventArgs<TItem>(item, false), nameof(Saved));
                scope.Complete();
            }
        }

        /// <summary>
        /// Moves a type into a container, or to the root (-1); raises <see cref="Moved"/>.
        /// </summary>
        public Attempt<OperationResult> Move(TItem moving, int containerId)
        {
            // This stub raises no cancellable Moving event before the move, whereas Umbraco raises
            // one and stops the move when a handler cancels it.
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                var node = moving.HasIdentity ? NodeStore.Get(db, moving.Id, ObjectType) : null;
                if (node == null || (containerId > 0 && SchemaNodes.GetContainer(db, containerId, ObjectType) == null))
                {
                    scope.Complete();
                    return OperationResult.Attempt(OperationResultType.FailedCannot);
                }

                var originalPath = node.Path;
                moving.ParentId = containerId > 0 ? containerId : Constants.System.Root;
                SchemaNodes.Save(db, moving, ObjectType, node.UserId ?? -1);
                NodeStore.Raise(scope, Moved, Sender, new MoveEventArgs<TItem>(false, new MoveEventInfo<TItem>(moving, originalPath)), nameof(Moved));
                scope.Complete();
                return OperationResult.Attempt(OperationResultType.Success);
            }
        }

        public EntityContainer GetContainer(int containerId)
            => Read(db => SchemaNodes.GetContainer(db, containerId, ObjectType));

        public EntityContainer GetContainer(Guid containerId)
            => Read(db => SchemaNodes.GetContainer(db, containerId, ObjectType));

        public IEnumerable<EntityContainer> GetContainers(int[] containerIds)
            => Read(db => SchemaNodes.GetContainers(db, containerIds, ObjectType));

        public IEnumerable<EntityContainer> GetContainers()
            => Read(db => SchemaNodes.GetContainers(db, null, ObjectType));

        /// <summary>
        /// Saves a container of types; raises <see cref="SavedContainer"/>.
        /// </summary>
        public Attempt<OperationResult> SaveContainer(EntityContainer container, int userId = -1)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = SchemaNodes.SaveContainer(scope.Database, container, ObjectType, userId);
                if (result == OperationResultType.Success)
                    NodeStore.Raise(scope, SavedContainer, Sender, new SaveEventArgs<EntityContainer>(container, false), nameof(SavedContainer));
                scope.Complete();
                return OperationResult.Attempt(result);
            }
        }

        #region Store

        private T Read<T>(Func<IUmbracoDatabase, T> read)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = read(scope.Database);
                scope.Complete();
                return result;
            }
        }

        /// <summary>
        /// Gives the new property groups and types of a type their rows (and so their ids), and drops the rows
        /// of those that the type no longer has.
        /// </summary>
        private static void SavePropertyIds(IUmbracoDatabase db, TItem item)
        {
            var groups = db.Fetch<PropertyTypeGroupDto>("SELECT * FROM cmsPropertyTypeGroup WHERE contenttypeNodeId = @0", item.Id);
            foreach (var group in item.PropertyGroups)
            {
                if (group.Key == Guid.Empty) group.Key = Guid.NewGuid();
                var dto = groups.FirstOrDefault(x => x.Id == group.Id && group.Id != 0);
                if (dto == null)
                {
                    dto = new PropertyTypeGroupDto { ContentTypeNodeId = item.Id, UniqueId = group.Key, Text = group.Name };
                    db.Insert(dto);
                    group.Id = dto.Id;
                }
                else
                {
                    dto.UniqueId = group.Key;
                    dto.Text = group.Name;
                    db.Update(dto);
                }
            }

            foreach (var dto in groups.Where(x => item.PropertyGroups.All(y => y.Id != x.Id)))
                db.Delete(dto);

            var propertyTypes = db.Fetch<PropertyTypeDto>("SELECT * FROM cmsPropertyType WHERE contentTypeId = @0", item.Id);
            foreach (var propertyType in item.PropertyTypes)
            {
                if (propertyType.Key == Guid.Empty) propertyType.Key = Guid.NewGuid();
                var dataTypeNode = propertyType.DataTypeId != 0
                    ? NodeStore.Get(db, propertyType.DataTypeId, DataTypeService.NodeObjectType)
                    : propertyType.DataTypeKey != Guid.Empty ? NodeStore.Get(db, propertyType.DataTypeKey, DataTypeService.NodeObjectType) : null;
                if (dataTypeNode == null)
                    throw new InvalidOperationException($"The data type of property type \"{propertyType.Alias}\" of \"{item.Alias}\" is not saved.");
                propertyType.DataTypeId = dataTypeNode.NodeId;
                propertyType.DataTypeKey = dataTypeNode.UniqueId;

                var dto = propertyTypes.FirstOrDefault(x => x.Id == propertyType.Id && propertyType.Id != 0);
                if (dto == null)
                {
                    dto = new PropertyTypeDto { ContentTypeId = item.Id };
                    Copy(propertyType, dto);
                    db.Insert(dto);
                    propertyType.Id = dto.Id;
                }
                else
                {
                    Copy(propertyType, dto);
                    db.Update(dto);
                }
            }

            foreach (var dto in propertyTypes.Where(x => item.PropertyTypes.All(y => y.Id != x.Id)))
                db.Delete(dto);
        }

        /// <summary>
        /// Only the alias, key and data type reach the cmsPropertyType row here, with the rest kept
        /// in the json schema, whereas Umbraco's row also holds the name, description, group, sort
        /// order and validation settings.
        /// </summary>
        private static void Copy(PropertyType propertyType, PropertyTypeDto dto)
        {
            dto.Alias = propertyType.Alias;
            dto.UniqueId = propertyType.Key;
            dto.DataTypeId = propertyType.DataTypeId;
        }

        private ContentTypeData ToData(TItem item)
        {
            var data = new ContentTypeData
            {
                Alias = item.Alias,
                Description = item.Description,
                Icon = item.Icon,
                Thumbnail = item.Thumbnail,
                AllowedAsRoot = item.AllowedAsRoot,
                IsContainer = item.IsContainer,
                IsElement = item.IsElement,
                Variations = item.Variations,
                UpdateDate = item.UpdateDate,
                Compositions = item.ContentTypeComposition.Select(x => x.Id).ToList(),
                AllowedContentTypes = item.AllowedContentTypes.Select(x => new ContentTypeData.AllowedType { Id = x.Id.Value, SortOrder = x.SortOrder }).ToList(),
                Groups = item.PropertyGroups.Select(x => new ContentTypeData.Group
                {
                    Id = x.Id,
                    Key = x.Key,
                    Name = x.Name,
                    Alias = x.Alias,
                    Type = x.Type,
                    SortOrder = x.SortOrder,
                    PropertyTypes = x.PropertyTypes.Select(ToData).ToList()
                }).ToList(),
                NoGroupPropertyTypes = item.NoGroupPropertyTypes.Select(ToData).ToList()
            };
            WriteExtra(item, data);
            return data;
        }

        private static ContentTypeData.Property ToData(PropertyType x)
            => new ContentTypeData.Property
            {
                Id = x.Id,
                Key = x.Key,
                Alias = x.Alias,
                Name = x.Name,
                Description = x.Description,
                DataTypeId = x.DataTypeId,
                Mandatory = x.Mandatory,
                MandatoryMessage = x.MandatoryMessage,
                ValidationRegExp = x.ValidationRegExp,
                ValidationRegExpMessage = x.ValidationRegExpMessage,
                LabelOnTop = x.LabelOnTop,
                SortOrder = x.SortOrder,
                Variations = x.Variations,
                CreateDate = x.CreateDate
            };

        /// <summary>
        /// Builds a type from its node and data; the types already built in the call are shared.
        /// </summary>
        private TItem Build(IUmbracoDatabase db, NodeDto node, Dictionary<int, TItem> cache)
        {
            if (node == null) return null;
            if (cache.TryGetValue(node.NodeId, out var built)) return built;

            var data = SchemaNodes.GetData<ContentTypeData>(db, node.NodeId) ?? new ContentTypeData();
            var item = Create(node.ParentId);
            SchemaNodes.Fill(item, node);
            cache[node.NodeId] = item;

            item.Alias = data.Alias;
            item.Description = data.Description;
            item.Icon = data.Icon;
            item.Thumbnail = data.Thumbnail;
            item.AllowedAsRoot = data.AllowedAsRoot;
            item.IsContainer = data.IsContainer;
            item.IsElement = data.IsElement;
            item.Variations = data.Variations;
            item.PropertyGroups = new PropertyGroupCollection(data.Groups.OrderBy(x => x.SortOrder).Select(x => new PropertyGroup(
                new PropertyTypeCollection(item.SupportsPublishing, x.PropertyTypes.Select(y => ToPropertyType(db, y))))
            {
                Id = x.Id,
                Key = x.Key,
                Name = x.Name,
                Alias = x.Alias,
                Type = x.Type,
                SortOrder = x.SortOrder
            }));
            item.NoGroupPropertyTypes = data.NoGroupPropertyTypes.Select(x => ToPropertyType(db, x)).ToList();
            item.AllowedContentTypes = data.AllowedContentTypes
                .Select(x => (Allowed: x, Data: NodeStore.Get(db, x.Id, ObjectType) == null ? null : SchemaNodes.GetData<ContentTypeData>(db, x.Id)))
                .Where(x => x.Data != null)
                .Select(x => new ContentTypeSort(new Lazy<int>(() => x.Allowed.Id), x.Allowed.SortOrder, x.Data.Alias))
                .ToList();
            item.ContentTypeComposition = data.Compositions
                .Select(x => Build(db, NodeStore.Get(db, x, ObjectType), cache))
                .Where(x => x != null)
                .Cast<IContentTypeComposition>()
                .ToList();
            ReadExtra(item, data);
            item.UpdateDate = data.UpdateDate == default ? node.CreateDate : data.UpdateDate;
            return item;
        }

        /// <summary>
        /// Builds a property type; its editor and storage follow its data type.
        /// </summary>
        private static PropertyType ToPropertyType(IUmbracoDatabase db, ContentTypeData.Property x)
        {
            var dataType = db.SingleOrDefault<DataTypeDto>("SELECT * FROM cmsDataType WHERE nodeId = @0", x.DataTypeId);
            var dataTypeNode = NodeStore.Get(db, x.DataTypeId, DataTypeService.NodeObjectType);
            var propertyType = new PropertyType(dataType?.EditorAlias, DataTypeService.ToStorageType(dataType?.DbType), x.Alias)
            {
                Id = x.Id,
                Key = x.Key,
                Name = x.Name,
                Description = x.Description,
                DataTypeId = x.DataTypeId,
                Mandatory = x.Mandatory,
                MandatoryMessage = x.MandatoryMessage,
                ValidationRegExp = x.ValidationRegExp,
                ValidationRegExpMessage = x.ValidationRegExpMessage,
                LabelOnTop = x.LabelOnTop,
                SortOrder = x.SortOrder,
                Variations = x.Variations,
                CreateDate = x.CreateDate,
                UpdateDate = x.CreateDate
            };
            if (dataTypeNode != null)
                propertyType.DataTypeKey = dataTypeNode.UniqueId;
            return propertyType;
        }

        /// <summary>
        /// Gets whether a change touches what the content of the type is built on: the alias, the variations,
        /// a removed or renamed property type, or a removed composition.
        /// </summary>
        private static bool IsMainChange(ContentTypeData old, ContentTypeData current)
        {
            if (!string.Equals(old.Alias, current.Alias, StringComparison.Ordinal) || old.Variations != current.Variations)
                return true;
            var currentProperties = current.AllPropertyTypes().ToDictionary(x => x.Id);
            if (old.AllPropertyTypes().Any(x => !currentProperties.TryGetValue(x.Id, out var p) || p.Alias != x.Alias || p.Variations != x.Variations))
                return true;
            return old.Compositions.Any(x => !current.Compositions.Contains(x));
        }

        /// <summary>
        /// Gets the nodes of the types composed, directly or not, of a type.
        /// </summary>
        private static IEnumerable<NodeDto> GetComposedOf(List<(NodeDto Node, ContentTypeData Data)> others, int id)
        {
            var found = new List<NodeDto>();
            var ids = new HashSet<int> { id };
            bool added;
            do
            {
                added = false;
                foreach (var other in others.Where(x => !found.Contains(x.Node) && x.Data.Compositions.Any(ids.Contains)))
                {
                    found.Add(other.Node);
                    ids.Add(other.Node.NodeId);
                    added = true;
                }
            }
            while (added);
            return found;
        }

        #endregion
    }

    /// <summary>
    /// The schema of a content type as it is kept (as json) beside its node.
    /// </summary>
    internal class ContentTypeData
    {
        public string Alias { get; set; }

        public string Description { get; set; }

        public string Icon { get; set; }

        public string Thumbnail { get; set; }

        public bool AllowedAsRoot { get; set; }

        public bool IsContainer { get; set; }

        public bool IsElement { get; set; }

        public ContentVariation Variations { get; set; }

        public DateTime UpdateDate { get; set; }

        public List<int> Compositions { get; set; } = new List<int>();

        public List<AllowedType> AllowedContentTypes { get; set; } = new List<AllowedType>();

        public List<Group> Groups { get; set; } = new List<Group>();

        public List<Property> NoGroupPropertyTypes { get; set; } = new List<Property>();

        /// <summary>
        /// Gets or sets the allowed templates of a document type.
        /// </summary>
        public List<int> AllowedTemplates { get; set; }

        /// <summary>
        /// Gets or sets the default template of a document type (0 for none).
        /// </summary>
        public int DefaultTemplateId { get; set; }

        /// <summary>
        /// Gets or sets the member permissions of the property types of a member type.
        /// </summary>
        public List<MemberAccess> MemberPermissions { get; set; }

        public IEnumerable<Property> AllPropertyTypes() => NoGroupPropertyTypes.Concat(Groups.SelectMany(x => x.PropertyTypes));

        public class AllowedType
        {
            public int Id { get; set; }

            public int SortOrder { get; set; }
        }

        public class Group
        {
            public int Id { get; set; }

            public Guid Key { get; set; }

            public string Name { get; set; }

            public string Alias { get; set; }

            public short Type { get; set; }

            public int SortOrder { get; set; }

            public List<Property> PropertyTypes { get; set; } = new List<Property>();
        }

        public class Property
        {
            public int Id { get; set; }

            public Guid Key { get; set; }

            public string Alias { get; set; }

            public string Name { get; set; }

            public string Description { get; set; }

            public int DataTypeId { get; set; }

            public bool Mandatory { get; set; }

            public string MandatoryMessage { get; set; }

            public string ValidationRegExp { get; set; }

            public string ValidationRegExpMessage { get; set; }

            public bool LabelOnTop { get; set; }

            public int SortOrder { get; set; }

            public ContentVariation Variations { get; set; }

            public DateTime CreateDate { get; set; }
        }

        public class MemberAccess
        {
            public string Alias { get; set; }

            public bool CanEdit { get; set; }

            public bool CanView { get; set; }

            public bool IsSensitive { get; set; }
        }
    }
}
