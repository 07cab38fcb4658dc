// Stand-in for the host CMS: the entity service, answering across object types from umbracoNode.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IEntityService"/> over the rows of umbracoNode, whatever service keeps them.
    /// </summary>
    public class EntityService : IEntityService
    {
        private static readonly Guid DocumentType = ObjectTypes.GetGuid(UmbracoObjectTypes.Document);
        private static readonly Guid MediaType = ObjectTypes.GetGuid(UmbracoObjectTypes.Media);
        private static readonly Guid ReservationType = ObjectTypes.GetGuid(UmbracoObjectTypes.IdReservation);

        private readonly IScopeProvider _scopeProvider;

        public EntityService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        /// <summary>
        /// Gets the entity of a key, whatever its object type (reserved ids are no entities).
        /// </summary>
        public IEntitySlim Get(Guid key)
            => Read(db => Build(db, db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE uniqueId = @0 AND (nodeObjectType IS NULL OR nodeObjectType <> @1)", key, ReservationType).FirstOrDefault()));

        public bool Exists(Guid key)
            => Read(db => db.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE uniqueId = @0", key) > 0);

        public IEnumerable<IEntitySlim> GetChildren(int parentId)
            => Read(db => db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE parentId = @0 AND id <> @0 AND (nodeObjectType IS NULL OR nodeObjectType <> @1) ORDER BY sortOrder, id", parentId, ReservationType)
                .Select(x => Build(db, x)).ToList());

        public IEnumerable<IEntitySlim> GetChildren(int parentId, UmbracoObjectTypes objectType)
            => Read(db => NodeStore.GetChildren(db, parentId, ObjectTypes.GetGuid(objectType)).Select(x => Build(db, x)).ToList());

        /// <summary>
        /// Gets the id of a key; an unknown object type matches any.
        /// </summary>
        public Attempt<int> GetId(Guid key, UmbracoObjectTypes objectType)
        {
            var node = Read(db => objectType == UmbracoObjectTypes.Unknown
                ? db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE uniqueId = @0", key).FirstOrDefault()
                : NodeStore.Get(db, key, ObjectTypes.GetGuid(objectType)));
            return node == null ? Attempt<int>.Fail() : Attempt<int>.Succeed(node.NodeId);
        }

        /// <summary>
        /// Gets the id of a guid udi, for the object type of its entity type.
        /// </summary>
        public Attempt<int> GetId(Udi udi)
            => udi is GuidUdi guidUdi
                ? GetId(guidUdi.Guid, ObjectTypes.GetUmbracoObjectType(udi.EntityType))
                : Attempt<int>.Fail();

        /// <summary>
        /// Gets the key of an id; an unknown object type matches any.
        /// </summary>
        public Attempt<Guid> GetKey(int id, UmbracoObjectTypes objectType)
        {
            var node = Read(db => objectType == UmbracoObjectTypes.Unknown
                ? NodeStore.Get(db, id)
                : NodeStore.Get(db, id, ObjectTypes.GetGuid(objectType)));
            return node == null ? Attempt<Guid>.Fail() : Attempt<Guid>.Succeed(node.UniqueId);
        }

        /// <summary>
        /// Reserves an id for a key: the entity saved later with that key gets that id. A key that has a node
        /// already keeps its id.
        /// </summary>
        public int ReserveId(Guid key)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                var node = db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE uniqueId = @0", key).FirstOrDefault();
                if (node == null)
                {
                    node = new NodeDto
                    {
                        UniqueId = key,
                        ParentId = Constants.System.Root,
                        Level = 1,
                        Path = "-1",
                        SortOrder = 0,
                        Trashed = false,
                        UserId = -1,
                        NodeObjectType = ReservationType,
                        CreateDate = DateTime.Now
                    };
                    db.Insert(node);
                    node.Path = "-1," + node.NodeId;
                    db.Update(node);
                }
                scope.Complete();
                return node.NodeId;
            }
        }

        private static IEntitySlim Build(IUmbracoDatabase db, NodeDto node)
        {
            if (node == null) return null;
            var objectType = node.NodeObjectType ?? Guid.Empty;
            EntitySlim entity;
            if (objectType == DocumentType)
            {
                var data = ContentData.Parse(NodeStore.GetData(db, node.NodeId));
                entity = new DocumentEntitySlim { Published = data?.Published ?? false, Edited = data?.Edited ?? false };
            }
            else if (objectType == MediaType)
            {
                entity = new MediaEntitySlim();
            }
            else
            {
                entity = new EntitySlim();
            }

            NodeStore.Apply(node, entity);
            entity.UpdateDate = node.CreateDate;
            entity.NodeObjectType = objectType;
            entity.HasChildren = db.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE parentId = @0 AND id <> @0", node.NodeId) > 0;
            return entity;
        }

        private T Read<T>(Func<IUmbracoDatabase, T> read)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = read(scope.Database);
                scope.Complete();
                return result;
            }
        }
    }
}
