// Stand-in for the host CMS: the umbracoNode rows of the entities and their data, shared by the services, and the
// raising of the services' events.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Reads and writes umbracoNode rows and the data kept beside them.
    /// </summary>
    internal static class NodeStore
    {
        /// <summary>
        /// The id of the recycle bin of the documents.
        /// </summary>
        public const int RecycleBinContent = -20;

        /// <summary>
        /// The id of the recycle bin of the media.
        /// </summary>
        public const int RecycleBinMedia = -21;

        private static readonly Guid ReservationType = Models.ObjectTypes.GetGuid(Models.UmbracoObjectTypes.IdReservation);

        public static NodeDto Get(IUmbracoDatabase db, int id)
            => db.SingleOrDefault<NodeDto>("SELECT * FROM umbracoNode WHERE id = @0", id);

        public static NodeDto Get(IUmbracoDatabase db, int id, Guid objectType)
            => db.SingleOrDefault<NodeDto>("SELECT * FROM umbracoNode WHERE id = @0 AND nodeObjectType = @1", id, objectType);

        public static NodeDto Get(IUmbracoDatabase db, Guid key, Guid objectType)
            => db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE uniqueId = @0 AND nodeObjectType = @1", key, objectType).FirstOrDefault();

        public static List<NodeDto> GetAll(IUmbracoDatabase db, Guid objectType)
            => db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE nodeObjectType = @0 ORDER BY level, sortOrder, id", objectType);

        public static List<NodeDto> GetChildren(IUmbracoDatabase db, int parentId, Guid objectType)
            => db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE parentId = @0 AND id <> @0 AND nodeObjectType = @1 ORDER BY sortOrder, id", parentId, objectType);

        /// <summary>
        /// Gets the descendants of a node, level by level (the path of a descendant holds the node's id, which
        /// begins it for the root).
        /// </summary>
        public static List<NodeDto> GetDescendants(IUmbracoDatabase db, int id, Guid objectType)
            => db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE (path LIKE @0 OR path LIKE @2) AND nodeObjectType = @1 ORDER BY level, sortOrder, id", "%," + id + ",%", objectType, id + ",%");

        /// <summary>
        /// Gets a page of items, and the count of all the items.
        /// </summary>
        public static List<T> Page<T>(IEnumerable<T> items, long pageIndex, int pageSize, out long total)
        {
            var all = items.ToList();
            total = all.Count;
            if (pageSize <= 0) return all;
            return all.Skip((int) (pageIndex * pageSize)).Take(pageSize).ToList();
        }

        /// <summary>
        /// Inserts or updates the node of an entity, from its key, name, creator and parent; gives the entity
        /// its id, key, path, level, sort order and trashed state. A node reserved for the key becomes the
        /// entity's node. A changed parent moves the descendants with the node; a node under the recycle bin
        /// (when one is given) is trashed.
        /// </summary>
        public static NodeDto Save(IUmbracoDatabase db, ITreeEntity entity, Guid objectType, int recycleBinId = 0)
        {
            if (entity.Key == Guid.Empty) entity.Key = Guid.NewGuid();
            var parentId = entity.ParentId == 0 ? Constants.System.Root : entity.ParentId;
            var parent = Get(db, parentId) ?? throw new InvalidOperationException($"No parent node with id {parentId}.");

            var dto = entity.HasIdentity ? Get(db, entity.Id, objectType) : null;
            if (dto == null)
            {
                dto = Get(db, entity.Key, ReservationType) ?? new NodeDto();
                if (dto.NodeId == 0 && Get(db, entity.Key, objectType) != null)
                    throw new InvalidOperationException($"A node with key {entity.Key} already exists.");
                dto.UniqueId = entity.Key;
                dto.ParentId = parentId;
                dto.Level = parent.Level + 1;
                dto.SortOrder = db.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE parentId = @0 AND nodeObjectType = @1", parentId, objectType);
                dto.NodeObjectType = objectType;
                dto.CreateDate = entity.CreateDate == default ? DateTime.Now : entity.CreateDate;
                if (dto.NodeId == 0)
                {
                    dto.Path = parent.Path;
                    db.Insert(dto);
                }
                dto.Path = parent.Path + "," + dto.NodeId;
            }
            else if (dto.ParentId != parentId)
            {
                if (("," + parent.Path + ",").Contains("," + dto.NodeId + ","))
                    throw new InvalidOperationException("Cannot move a node under itself.");
                var oldPath = dto.Path;
                var oldLevel = dto.Level;
                dto.ParentId = parentId;
                dto.Level = parent.Level + 1;
                dto.Path = parent.Path + "," + dto.NodeId;
                dto.SortOrder = db.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE parentId = @0 AND nodeObjectType = @1", parentId, objectType);
                var trashed = IsTrashed(dto.Path, recycleBinId);
                foreach (var descendant in db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE path LIKE @0", oldPath + ",%"))
                {
                    descendant.Path = dto.Path + descendant.Path.Substring(oldPath.Length);
                    descendant.Level = descendant.Level - oldLevel + dto.Level;
                    descendant.Trashed = trashed;
                    db.Update(descendant);
                }
            }

            dto.Text = entity.Name;
            dto.UserId = entity.CreatorId;
            dto.Trashed = IsTrashed(dto.Path, recycleBinId);
            db.Update(dto);

            Apply(dto, entity);
            return dto;
        }

        /// <summary>
        /// Copies the identity, name and place of a node onto its entity.
        /// </summary>
        public static void Apply(NodeDto node, ITreeEntity entity)
        {
            entity.Id = node.NodeId;
            entity.Key = node.UniqueId;
            entity.Name = node.Text;
            entity.ParentId = node.ParentId;
            entity.Path = node.Path;
            entity.Level = node.Level;
            entity.SortOrder = node.SortOrder;
            entity.CreatorId = node.UserId ?? -1;
            entity.CreateDate = node.CreateDate;
            if (entity is TreeEntityBase treeEntity)
                treeEntity.Trashed = node.Trashed;
        }

        /// <summary>
        /// Gets the data kept beside a node, or null.
        /// </summary>
        public static string GetData(IUmbracoDatabase db, int nodeId)
            => db.SingleOrDefault<NodeDataDto>("SELECT * FROM standInNodeData WHERE nodeId = @0", nodeId)?.Data;

        /// <summary>
        /// Keeps data beside a node.
        /// </summary>
        public static void SetData(IUmbracoDatabase db, int nodeId, string data)
        {
            if (db.Execute("UPDATE standInNodeData SET data = @0 WHERE nodeId = @1", data, nodeId) == 0)
                db.Insert(new NodeDataDto { NodeId = nodeId, Data = data });
        }

        /// <summary>
        /// Creates a table of a service's own when it does not exist yet.
        /// </summary>
        public static void EnsureTable(IUmbracoDatabase db, string tableName, string columns)
            => db.Execute("CREATE TABLE IF NOT EXISTS [" + tableName + "] (" + columns + ")");

        /// <summary>
        /// Raises an event through the dispatcher of the scope when it has one (which may hold it until the
        /// scope completes), else at once.
        /// </summary>
        public static void Raise<TSender, TArgs>(IScope scope, TypedEventHandler<TSender, TArgs> handler, TSender sender, TArgs args, string eventName)
        {
            if (scope.Events != null)
                scope.Events.Dispatch(handler, sender, args, eventName);
            else
                handler?.Invoke(sender, args);
        }

        private static bool IsTrashed(string path, int recycleBinId)
            => recycleBinId != 0 && ("," + path + ",").Contains("," + recycleBinId + ",");
    }
}
