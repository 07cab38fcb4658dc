// Stand-in for the host CMS: saving the umbracoNode rows of the schema entities (types, data types, templates,
// containers) and their json data; the reads are NodeStore's.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Writes the umbracoNode rows (and the stand-in's json data rows) of the schema entities.
    /// </summary>
    internal static class SchemaNodes
    {
        /// <summary>
        /// Inserts or updates the node of an entity, from its key, name and parent; gives the entity its id,
        /// key, path, level and sort order. A changed parent moves the node's descendants with it.
        /// </summary>
        public static NodeDto Save(IUmbracoDatabase db, ITreeEntity entity, Guid objectType, int userId)
        {
            if (entity.Key == Guid.Empty) entity.Key = Guid.NewGuid();
            var parentId = entity.ParentId == 0 ? Constants.System.Root : entity.ParentId;
            var parent = db.SingleOrDefault<NodeDto>("SELECT * FROM umbracoNode WHERE id = @0", parentId)
                ?? throw new InvalidOperationException($"No parent node with id {parentId}.");

            var dto = entity.HasIdentity ? NodeStore.Get(db, entity.Id, objectType) : null;
            if (dto == null)
            {
                if (NodeStore.Get(db, entity.Key, objectType) != null)
                    throw new InvalidOperationException($"A node with key {entity.Key} already exists.");
                dto = new NodeDto
                {
                    UniqueId = entity.Key,
                    ParentId = parentId,
                    Level = parent.Level + 1,
                    Path = parent.Path,
                    SortOrder = db.ExecuteScalar<int>("SELECT COUNT(*) FROM umbracoNode WHERE parentId = @0 AND nodeObjectType = @1", parentId, objectType),
                    UserId = userId,
                    Text = entity.Name,
                    NodeObjectType = objectType,
                    CreateDate = entity.CreateDate == default ? DateTime.Now : entity.CreateDate
                };
                db.Insert(dto);
                dto.Path = parent.Path + "," + dto.NodeId;
                db.Update(dto);
            }
            else
            {
                if (dto.ParentId != parentId)
                {
                    var oldPath = dto.Path;
                    if (("," + parent.Path + ",").Contains("," + dto.NodeId + ","))
                        throw new InvalidOperationException("Cannot move a node under itself.");
                    dto.ParentId = parentId;
                    dto.Level = parent.Level + 1;
                    dto.Path = parent.Path + "," + dto.NodeId;
                    foreach (var descendant in db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE path LIKE @0", oldPath + ",%"))
                    {
                        descendant.Level = dto.Level + (descendant.Path.Count(c => c == ',') - oldPath.Count(c => c == ','));
                        descendant.Path = dto.Path + descendant.Path.Substring(oldPath.Length);
                        db.Update(descendant);
                    }
                }

                dto.UniqueId = entity.Key;
                dto.Text = entity.Name;
                db.Update(dto);
            }

            entity.Id = dto.NodeId;
            entity.Path = dto.Path;
            entity.Level = dto.Level;
            entity.SortOrder = dto.SortOrder;
            entity.ParentId = dto.ParentId;
            return dto;
        }

        /// <summary>
        /// Copies the identity and place of a node onto its entity.
        /// </summary>
        public static T Fill<T>(T entity, NodeDto dto)
            where T : ITreeEntity
        {
            entity.Id = dto.NodeId;
            entity.Key = dto.UniqueId;
            entity.Name = dto.Text;
            entity.ParentId = dto.ParentId;
            entity.Path = dto.Path;
            entity.Level = dto.Level;
            entity.SortOrder = dto.SortOrder;
            entity.CreatorId = dto.UserId ?? -1;
            entity.CreateDate = dto.CreateDate;
            entity.UpdateDate = dto.CreateDate;
            return entity;
        }

        /// <summary>
        /// Gets the json data of a node, or default when it has none.
        /// </summary>
        public static T GetData<T>(IUmbracoDatabase db, int nodeId)
        {
            // This stub keeps a schema entity's settings as one json value per node. The CMS keeps
            // them in dedicated tables for each kind of entity.
            var data = NodeStore.GetData(db, nodeId);
            return data == null ? default : JsonConvert.DeserializeObject<T>(data);
        }

        public static void SaveData(IUmbracoDatabase db, int nodeId, object data)
        {
            NodeStore.SetData(db, nodeId, JsonConvert.SerializeObject(data, Formatting.None));
        }

        #region Containers

        public static EntityContainer ToContainer(NodeDto dto)
        {
            if (dto == null) return null;
            var contained = ContainedObjectType(dto.NodeObjectType ?? Guid.Empty);
            return Fill(new EntityContainer(contained), dto);
        }

        public static EntityContainer GetContainer(IUmbracoDatabase db, int id, Guid containedObjectType)
            => ToContainer(NodeStore.Get(db, id, EntityContainer.GetContainerObjectType(containedObjectType)));

        public static EntityContainer GetContainer(IUmbracoDatabase db, Guid key, Guid containedObjectType)
            => ToContainer(NodeStore.Get(db, key, EntityContainer.GetContainerObjectType(containedObjectType)));

        public static IEnumerable<EntityContainer> GetContainers(IUmbracoDatabase db, int[] ids, Guid containedObjectType)
        {
            var all = NodeStore.GetAll(db, EntityContainer.GetContainerObjectType(containedObjectType)).Select(ToContainer);
            return ids == null || ids.Length == 0 ? all.ToList() : all.Where(x => ids.Contains(x.Id)).ToList();
        }

        /// <summary>
        /// Saves a container of the given contained object type; a container may only sit under a container
        /// of the same kind, and its name is unique among its siblings.
        /// </summary>
        public static OperationResultType SaveContainer(IUmbracoDatabase db, EntityContainer container, Guid containedObjectType, int userId)
        {
            if (container.ContainedObjectType != containedObjectType)
                return OperationResultType.FailedCannot;
            if (string.IsNullOrWhiteSpace(container.Name))
                return OperationResultType.FailedCannot;
            var containerObjectType = EntityContainer.GetContainerObjectType(containedObjectType);
            var parentId = container.ParentId == 0 ? Constants.System.Root : container.ParentId;
            if (parentId != Constants.System.Root && NodeStore.Get(db, parentId, containerObjectType) == null)
                return OperationResultType.FailedCannot;
            if (NodeStore.GetChildren(db, parentId, containerObjectType).Any(x => x.NodeId != container.Id && string.Equals(x.Text, container.Name, StringComparison.OrdinalIgnoreCase)))
                return OperationResultType.FailedDuplicateKey;
            Save(db, container, containerObjectType, userId);
            return OperationResultType.Success;
        }

        private static Guid ContainedObjectType(Guid containerObjectType)
        {
            switch (ObjectTypes.GetUmbracoObjectType(containerObjectType))
            {
                case UmbracoObjectTypes.DocumentTypeContainer:
                    return ObjectTypes.GetGuid(UmbracoObjectTypes.DocumentType);
                case UmbracoObjectTypes.MediaTypeContainer:
                    return ObjectTypes.GetGuid(UmbracoObjectTypes.MediaType);
                case UmbracoObjectTypes.DataTypeContainer:
                    return ObjectTypes.GetGuid(UmbracoObjectTypes.DataType);
                default:
                    throw new ArgumentException("Not a container object type.", nameof(containerObjectType));
            }
        }

        #endregion
    }
}
