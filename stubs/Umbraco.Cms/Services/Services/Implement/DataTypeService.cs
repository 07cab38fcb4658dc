// Stand-in for the host CMS: the data type service, kept in umbracoNode and cmsDataType.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.PropertyEditors;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IDataTypeService"/>: a data type is a node (name, key, place) and a cmsDataType row
    /// (editor alias, storage type, configuration as json); its containers are nodes too.
    /// </summary>
    public class DataTypeService : IDataTypeService
    {
        internal static readonly Guid NodeObjectType = ObjectTypes.GetGuid(UmbracoObjectTypes.DataType);

        private readonly IScopeProvider _scopeProvider;
        private readonly PropertyEditorCollection _propertyEditors;

        public DataTypeService(IScopeProvider scopeProvider, PropertyEditorCollection propertyEditors)
        {
            _scopeProvider = scopeProvider;
            _propertyEditors = propertyEditors;
        }

        public static event TypedEventHandler<IDataTypeService, SaveEventArgs<IDataType>> Saved;

        public static event TypedEventHandler<IDataTypeService, DeleteEventArgs<IDataType>> Deleted;

        public static event TypedEventHandler<IDataTypeService, MoveEventArgs<IDataType>> Moved;

        public static event TypedEventHandler<IDataTypeService, SaveEventArgs<EntityContainer>> SavedContainer;

        public static event TypedEventHandler<IDataTypeService, DeleteEventArgs<EntityContainer>> DeletedContainer;

        public IDataType GetDataType(int id)
            => Read(db => Build(db, NodeStore.Get(db, id, NodeObjectType)));

        public IDataType GetDataType(Guid id)
            => Read(db => Build(db, NodeStore.Get(db, id, NodeObjectType)));

        /// <summary>
        /// Gets the data type of a name, or null.
        /// </summary>
        public IDataType GetDataType(string name)
            => Read(db => Build(db, db.Fetch<NodeDto>("SELECT * FROM umbracoNode WHERE nodeObjectType = @0 AND text = @1 ORDER BY id", NodeObjectType, name).FirstOrDefault()));

        /// <summary>
        /// Gets the data types of the given ids, or every data type when none is given.
        /// </summary>
        public IEnumerable<IDataType> GetAll(params int[] ids)
            => Read(db => NodeStore.GetAll(db, NodeObjectType)
                .Where(x => ids == null || ids.Length == 0 || ids.Contains(x.NodeId))
                .Select(x => Build(db, x))
                .ToList());

        /// <summary>
        /// Saves a data type (its node and its cmsDataType row); raises <see cref="Saved"/>.
        /// </summary>
        public void Save(IDataType dataType, int userId = -1)
        {
            if (dataType == null) throw new ArgumentNullException(nameof(dataType));
            if (string.IsNullOrWhiteSpace(dataType.Name)) throw new ArgumentException("Cannot save a data type without a name.", nameof(dataType));
            if (dataType.ParentId > 0 && Read(db => SchemaNodes.GetContainer(db, dataType.ParentId, NodeObjectType)) == null)
                throw new InvalidOperationException($"No data type container with id {dataType.ParentId}.");

            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                dataType.UpdateDate = DateTime.Now;
                SchemaNodes.Save(db, dataType, NodeObjectType, userId);
                var dto = new DataTypeDto
                {
                    NodeId = dataType.Id,
                    EditorAlias = dataType.EditorAlias,
                    DbType = dataType.DatabaseType.ToString(),
                    Configuration = ConfigurationEditor.ToDatabase(dataType.Configuration)
                };
                if (db.Execute("UPDATE cmsDataType SET propertyEditorAlias = @0, dbType = @1, config = @2 WHERE nodeId = @3", dto.EditorAlias, dto.DbType, dto.Configuration, dto.NodeId) == 0)
                    db.Insert(dto);
                NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IDataType>(dataType, false), nameof(Saved));
                scope.Complete();
            }
        }

        public EntityContainer GetContainer(int containerId)
            => Read(db => SchemaNodes.GetContainer(db, containerId, NodeObjectType));

        public EntityContainer GetContainer(Guid containerId)
            => Read(db => SchemaNodes.GetContainer(db, containerId, NodeObjectType));

        public IEnumerable<EntityContainer> GetContainers(int[] containerIds)
            => Read(db => SchemaNodes.GetContainers(db, containerIds, NodeObjectType));

        public IEnumerable<EntityContainer> GetContainers()
            => Read(db => SchemaNodes.GetContainers(db, null, NodeObjectType));

        /// <summary>
        /// Saves a container of data types; raises <see cref="SavedContainer"/>.
        /// </summary>
        public Attempt<OperationResult> SaveContainer(EntityContainer container, int userId = -1)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var result = SchemaNodes.SaveContainer(scope.Database, container, NodeObjectType, userId);
                if (result == OperationResultType.Success)
                    NodeStore.Raise(scope, SavedContainer, this, new SaveEventArgs<EntityContainer>(container, false), nameof(SavedContainer));
                scope.Complete();
                return OperationResult.Attempt(result);
            }
        }

        /// <summary>
        /// Gets the storage type of a cmsDataType dbType value (Ntext when unknown).
        /// </summary>
        internal static ValueStorageType ToStorageType(string dbType)
            => Enum.TryParse<ValueStorageType>(dbType, true, out var storageType) ? storageType : ValueStorageType.Ntext;

        /// <summary>
        /// Builds a data type from its node and row; an editor that is not installed is kept by its alias.
        /// </summary>
        private IDataType Build(IUmbracoDatabase db, NodeDto node)
        {
            if (node == null) return null;
            var dto = db.SingleOrDefault<DataTypeDto>("SELECT * FROM cmsDataType WHERE nodeId = @0", node.NodeId);
            if (dto == null) return null;
            var editor = _propertyEditors?[dto.EditorAlias] ?? new DataEditor(dto.EditorAlias);
            var dataType = SchemaNodes.Fill(new DataType(editor, node.ParentId), node);
            dataType.DatabaseType = ToStorageType(dto.DbType);
            dataType.Configuration = editor.GetConfigurationEditor().FromDatabase(dto.Configuration);
            return dataType;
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
