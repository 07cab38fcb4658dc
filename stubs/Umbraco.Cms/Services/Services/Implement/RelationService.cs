// Stand-in for the host CMS: the relation service, keeping relations in umbracoRelation and their types in
// umbracoRelationType.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IRelationService"/> over umbracoRelation and umbracoRelationType.
    /// </summary>
    public class RelationService : IRelationService
    {
        private readonly IScopeProvider _scopeProvider;

        public RelationService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        /// <summary>
        /// Gets the relation types of the given ids, or every relation type when none is given.
        /// </summary>
        public IEnumerable<IRelationType> GetAllRelationTypes(params int[] ids)
            => Read(db => db.Fetch<RelationTypeDto>("SELECT * FROM umbracoRelationType ORDER BY id")
                .Where(x => ids == null || ids.Length == 0 || ids.Contains(x.Id))
                .Select(BuildType)
                .ToList());

        public IRelationType GetRelationTypeById(int id)
            => Read(db => BuildType(db.Fetch<RelationTypeDto>("SELECT * FROM umbracoRelationType WHERE id = @0", id).FirstOrDefault()));

        public IRelationType GetRelationTypeById(Guid id)
            => Read(db => BuildType(db.Fetch<RelationTypeDto>("SELECT * FROM umbracoRelationType WHERE typeUniqueId = @0", id).FirstOrDefault()));

        public IRelationType GetRelationTypeByAlias(string alias)
            => Read(db => BuildType(db.Fetch<RelationTypeDto>("SELECT * FROM umbracoRelationType WHERE alias = @0", alias).FirstOrDefault()));

        /// <summary>
        /// Gets the relations of the given ids, or every relation when none is given.
        /// </summary>
        public IEnumerable<IRelation> GetAllRelations(params int[] ids)
            => Read(db => Build(db, db.Fetch<RelationDto>("SELECT * FROM umbracoRelation ORDER BY id")
                .Where(x => ids == null || ids.Length == 0 || ids.Contains(x.Id))));

        public IEnumerable<IRelation> GetByParentOrChildId(int id)
            => Read(db => Build(db, db.Fetch<RelationDto>("SELECT * FROM umbracoRelation WHERE parentId = @0 OR childId = @0 ORDER BY id", id)));

        /// <summary>
        /// Saves a relation; its type is saved first when it is new.
        /// </summary>
        public void Save(IRelation relation)
        {
            // This stub raises no events. The CMS relation service raises saving and saved events
            // around a relation or relation type save, and deleting and deleted events on delete,
            // and a saving handler can cancel the save.
            using (var scope = _scopeProvider.CreateScope())
            {
                if (!relation.RelationType.HasIdentity)
                    Save(relation.RelationType);
                var db = scope.Database;
                var dto = relation.HasIdentity
                    ? db.Fetch<RelationDto>("SELECT * FROM umbracoRelation WHERE id = @0", relation.Id).FirstOrDefault()
                    : null;
                var isNew = dto == null;
                dto = dto ?? new RelationDto();
                dto.ParentId = relation.ParentId;
                dto.ChildId = relation.ChildId;
                dto.RelationType = relation.RelationTypeId;
                dto.Comment = relation.Comment;
                dto.Datetime = relation.CreateDate;
                if (isNew) db.Insert(dto);
                else db.Update(dto);
                relation.Id = dto.Id;
                relation.UpdateDate = DateTime.Now;
                scope.Complete();
            }
        }

        public void Save(IRelationType relationType)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                if (relationType.Key == Guid.Empty) relationType.Key = Guid.NewGuid();
                var dto = relationType.HasIdentity
                    ? db.Fetch<RelationTypeDto>("SELECT * FROM umbracoRelationType WHERE id = @0", relationType.Id).FirstOrDefault()
                    : null;
                var isNew = dto == null;
                dto = dto ?? new RelationTypeDto();
                dto.UniqueId = relationType.Key;
                dto.Name = relationType.Name;
                dto.Alias = relationType.Alias;
                dto.Dual = relationType.IsBidirectional;
                dto.ParentObjectType = relationType.ParentObjectType;
                dto.ChildObjectType = relationType.ChildObjectType;
                if (isNew) db.Insert(dto);
                else db.Update(dto);
                relationType.Id = dto.Id;
                relationType.UpdateDate = DateTime.Now;
                scope.Complete();
            }
        }

        public void Delete(IRelation relation)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                scope.Database.Execute("DELETE FROM umbracoRelation WHERE id = @0", relation.Id);
                scope.Complete();
            }
        }

        private static IRelationType BuildType(RelationTypeDto dto)
            => dto == null ? null : new RelationType(dto.Name, dto.Alias, dto.Dual, dto.ParentObjectType, dto.ChildObjectType)
            {
                Id = dto.Id,
                Key = dto.UniqueId
            };

        private static List<IRelation> Build(IUmbracoDatabase db, IEnumerable<RelationDto> dtos)
        {
            var types = db.Fetch<RelationTypeDto>("SELECT * FROM umbracoRelationType").ToDictionary(x => x.Id, BuildType);
            return dtos.Where(x => types.ContainsKey(x.RelationType))
                .Select(x => (IRelation) new Relation(x.ParentId, x.ChildId, types[x.RelationType])
                {
                    Id = x.Id,
                    Comment = x.Comment,
                    CreateDate = x.Datetime,
                    UpdateDate = x.Datetime
                })
                .ToList();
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
