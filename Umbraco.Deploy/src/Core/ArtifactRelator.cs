/*
 * Reads Umbraco relations from the database and turns them into deploy Relation objects, and on
 * the receiving side writes incoming relations and removes stale ones. Reads go through raw SQL
 * over umbracoRelation joined to umbracoNode and umbracoRelationType. Relation-type modes from
 * deploy settings decide whether each relation is kept, and excluded aliases are filtered out in
 * SQL. When GetRelations is asked to use the cache for all relations, one query fills a
 * per-context dictionary keyed by entity key and also rebuilds the per-object-type flags read by
 * MayHaveRelations. Until that has happened, MayHaveRelations answers true for every recognised
 * entity type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using NPoco;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Transfer;

namespace Umbraco.Deploy.Core
{
    public class ArtifactRelator
    {
        private readonly IRelationService _relationService;
        private readonly IEntityService _entityService;
        private readonly IScopeProvider _scopeProvider;
        private readonly ITransferEntityService _transferEntityService;
        private readonly ILogger _logger;
        /// <summary>
        /// Relation-type alias to configured mode. Aliases without an entry are treated as Weak in
        /// GetRelations.
        /// </summary>
        private readonly Dictionary<string, RelationMode> _modes;

        /// <summary>
        /// Resolves the logger from Current.Factory, so the container must be built before this
        /// constructor runs.
        /// </summary>
        [Obsolete("Please use the constructor all parameters. This constructor will be removed in a future version.")]
        public ArtifactRelator(IRelationService relationService, IEntityService entityService, IDeploySettings deploySettings, IScopeProvider scopeProvider, ITransferEntityService transferEntityService)
            : this(relationService, entityService, deploySettings, scopeProvider, transferEntityService, Current.Factory.GetInstance<ILogger>())
        {
        }

        // Tracks, per object type, whether any relations exist for it; rebuilt whenever all relations are loaded into the cache.
        private readonly Dictionary<Guid, bool> _entityTypeHasRelationsCache = new Dictionary<Guid, bool>();

        public ArtifactRelator(IRelationService relationService, IEntityService entityService, IDeploySettings deploySettings, IScopeProvider scopeProvider, ITransferEntityService transferEntityService, ILogger logger)
        {
            _relationService = relationService;
            _entityService = entityService;
            _scopeProvider = scopeProvider;
            _transferEntityService = transferEntityService;
            _logger = logger;


            // ToDictionary throws if the settings list the same alias twice, so duplicate aliases
            // make construction fail.
            _modes = deploySettings.RelationTypes
                .ToDictionary(x => x.Alias, x => x.Mode);
        }

        /// <summary>
        /// Returns false when the entity type string cannot be mapped to an object type. After a
        /// cached load, every UmbracoObjectTypes value has an entry, so the answer comes from the
        /// cache. Before a load the type is missing, so the answer is true.
        /// </summary>
        public bool MayHaveRelations(string entityType)
        {
            if (!TryGetUmbracoObjectType(entityType, out var umbracoObjectType))
            {
                return false;
            }

            var entityTypeGuid = ObjectTypes.GetGuid(umbracoObjectType);
            if (_entityTypeHasRelationsCache.ContainsKey(entityTypeGuid) == false)
            {
                // We don't know about the entity type - the entity type is invalid (a custom object type
                //  would not have been scanned yet) or else the site state has changed, or umbracoRelationType
                //  has changed.  In either of these cases --> return true in order to test everything.
                return true;
            }
            return _entityTypeHasRelationsCache[entityTypeGuid];
        }

        [Obsolete("Please use the method overload taking an instance of IContextCache. This method will be removed in a future version.")]
        public IEnumerable<Relation> GetRelations(GuidUdi udi) => GetRelations(udi, PassThroughCache.Instance, false);

        /// <summary>
        /// Resolves the key to a local id only to check that the entity exists; the id itself is
        /// not used afterwards. Relations come back as rows where the key is the parent, or the
        /// child of a dual type. Source is always the parent, even when the row was found through
        /// the child.
        /// </summary>
        public IEnumerable<Relation> GetRelations(GuidUdi udi, IContextCache contextCache, bool useCacheForAllRelations)
        {
            if (!TryGetUmbracoObjectType(udi.EntityType, out var umbracoObjectType))
            {
                return Enumerable.Empty<Relation>();
            }

            // Only the nine object types handled in GetIdForKey can succeed here; any other type
            // yields no relations.
            var sourceId = GetIdForKey(udi.Guid, umbracoObjectType, contextCache);

            // we may be trying to get relations for an item that doesn't exist.
            if (!sourceId)
            {
                return Enumerable.Empty<Relation>();
            }

            var relations = GetRelationsWhereSourceOrBidiTarget(udi.Guid, contextCache, useCacheForAllRelations);
            return relations.Select(x =>
            {
                // A type alias missing from the settings defaults to Weak, so unconfigured
                // relation types are still returned.
                if (!_modes.TryGetValue(x.TypeAlias, out var relationMode)) relationMode = RelationMode.Weak;

                // Excluded rows are normally already removed by the SQL. This check also drops any
                // that reach the cached dictionary, and WhereNotNull removes the nulls.
                if (relationMode == RelationMode.Exclude)
                {
                    return null;
                }

                var parentUdi = new GuidUdi(Constants.UdiEntityType.FromUmbracoObjectType(ObjectTypes.GetUmbracoObjectType(x.ParentObjectType)), x.ParentKey);
                var childUdi = new GuidUdi(Constants.UdiEntityType.FromUmbracoObjectType(ObjectTypes.GetUmbracoObjectType(x.ChildObjectType)), x.ChildKey);

                return new Relation
                {
                    Mode = relationMode,
                    TypeUdi = new GuidUdi("relation-type", x.TypeKey),
                    SourceUdi = parentUdi, // source = parent in umbraco world
                    TargetUdi = childUdi, // target = child
                    Comment = x.Comment
                };
            }).WhereNotNull().ToList();
        }

        /// <summary>
        /// Any exception from the conversion is swallowed and reported as false, with Unknown as
        /// the out value.
        /// </summary>
        private bool TryGetUmbracoObjectType(string entityType, out UmbracoObjectTypes umbracoObjectType)
        {
            try
            {
                umbracoObjectType = Constants.UdiEntityType.ToUmbracoObjectType(entityType);
                return true;
            }
            catch
            {
                umbracoObjectType = UmbracoObjectTypes.Unknown;
                return false;
            }
        }

        /// <summary>
        /// Runs in two passes. The first collects local ids and existing relations of the incoming
        /// Umbraco entities. The second saves each incoming relation. Then previously existing
        /// relations of those entities that were not matched are deleted. Example: local A-&gt;B
        /// and A-&gt;C of type T, incoming only A-&gt;B: A-&gt;B is found, saved and kept, and
        /// A-&gt;C is deleted.
        /// </summary>
        public void ProcessRelations(IEnumerable<IArtifact> artifacts, IEnumerable<Relation> relations, CancellationToken token)
        {
            if (relations == null || !relations.Any())
                return;

            // Get all current relation types
            var currentRelationTypes = _relationService.GetAllRelationTypes().ToList().ToDictionary(x => x.Key, x => x);

            // Udi to local id map. It is seeded with the artifacts and grows with each source and
            // target resolved later, so repeated Udis skip the entity service.
            var updateSourceIdsWithEntitiesToUpdate = new Dictionary<GuidUdi, int>();
            var updateRelationsToDelete = new List<IRelation>();

            foreach (var artifact in artifacts)
            {
                // Cancellation in this first pass returns before anything is saved or deleted.
                if (token.IsCancellationRequested)
                    return;

                // Only Guid-based artifacts whose registered entity is an Umbraco entity and that
                // already exist locally take part.
                if (!(artifact.Udi is GuidUdi guidUdi))
                    continue;
                var registeredEntity = _transferEntityService.GetRegisteredEntityDetail(guidUdi.EntityType);
                if (registeredEntity == null || registeredEntity.IsUmbracoEntity == false)
                    continue;

                var attempt = _entityService.GetId(guidUdi);
                if (attempt.Success == false)
                    continue;

                // always capture the relations of entities in the dependency artifacts, so that child
                // articats that may have relations = if they are referenced by something, then that
                // something needs to track its relations to them.
                updateSourceIdsWithEntitiesToUpdate.Add(guidUdi, attempt.Result);

                foreach (var rel in _relationService.GetByParentOrChildId(attempt.Result))
                {
                    if (token.IsCancellationRequested)
                        return;

                    // The linear search keeps one entry per parent, child and type id, even when a
                    // relation is reached through both its parent and child artifacts.
                    if (currentRelationTypes.ContainsKey(rel.RelationType.Key)
                        && updateRelationsToDelete.FirstOrDefault(x =>
                            x.ParentId == rel.ParentId && x.ChildId == rel.ChildId &&
                            x.RelationTypeId == rel.RelationTypeId) == null)
                        updateRelationsToDelete.Add(rel);
                }
            }

            var savedRelations = new List<IRelation>();

            foreach (var relation in relations)
            {
                var mode = relation.Mode;
                // Callers must filter excluded relations out beforehand; one reaching this loop
                // aborts processing.
                if (mode == RelationMode.Exclude)
                    throw new NotSupportedException("Excluded relations should not be deployed.");

                var typeUdi = relation.TypeUdi;
                var sourceUdi = relation.SourceUdi;
                var targetUdi = relation.TargetUdi;

                // A relation whose type key does not exist locally is skipped when Weak. Any other
                // mode throws InvalidOperationException.
                if (!currentRelationTypes.TryGetValue(typeUdi.Guid, out var relationType))
                {
                    if (mode != RelationMode.Weak)
                    {
                        currentRelationTypes.TryGetValue(typeUdi.Guid, out relationType);
                        throw new InvalidOperationException(relationType == null
                            ? $"Could not deploy relation of type {typeUdi} because this type does not exist on target."
                            : $"Could not deploy relation of type \"{relationType.Alias}\" because this type is not configured for deploy on target.");
                    }
                    continue;
                }

                // The id comes from the map when known, otherwise from the entity service. A
                // missing parent skips a Weak relation and throws for any other mode.
                var sourceIdAttempt = updateSourceIdsWithEntitiesToUpdate.TryGetValue(sourceUdi, out var outSourceId)
                    ? Attempt.Succeed(outSourceId)
                    : _entityService.GetId(sourceUdi);
                if (sourceIdAttempt.Success == false)
                {
                    if (mode != RelationMode.Weak)
                        throw new InvalidOperationException(
                            $"Could not deploy strong relation \"{relationType.Alias}\" from {sourceUdi} to {targetUdi} because parent does not exist.");
                    continue;
                }

                // The resolved id is cached for later relations that share this Udi.
                if (updateSourceIdsWithEntitiesToUpdate.ContainsKey(sourceUdi) == false)
                    updateSourceIdsWithEntitiesToUpdate.Add(sourceUdi, sourceIdAttempt.Result);

                // Resolved the same way as the source. A missing child skips Weak relations and
                // throws for the other modes.
                var targetIdAttempt = updateSourceIdsWithEntitiesToUpdate.TryGetValue(targetUdi, out var outTarget)
                    ? Attempt.Succeed(outTarget)
                    : _entityService.GetId(targetUdi);
                if (targetIdAttempt.Success == false)
                {
                    if (mode != RelationMode.Weak)
                        throw new InvalidOperationException(
                            $"Could not deploy strong relation \"{relationType.Alias}\" from {sourceUdi} to {targetUdi} because child does not exist.");
                    continue;
                }

                if (updateSourceIdsWithEntitiesToUpdate.ContainsKey(targetUdi) == false)
                    updateSourceIdsWithEntitiesToUpdate.Add(targetUdi, targetIdAttempt.Result);

                // New relation model, used only when no matching relation exists locally.
                var localrelation = new Umbraco.Core.Models.Relation(sourceIdAttempt.Result, targetIdAttempt.Result, relationType)
                    {
                        Comment = relation.Comment
                    };

                // Matches on parent id, child id and relation type id, loading every relation
                // through the service on each iteration.
                var existingRelation =
                    _relationService.GetAllRelations().FirstOrDefault(x =>
                        x.ParentId == sourceIdAttempt.Result && x.ChildId == targetIdAttempt.Result &&
                        x.RelationTypeId == relationType.Id);

                // The existing instance replaces the new one so the save updates rather than
                // duplicates. Recording it in savedRelations spares it from the deletion pass
                // below.
                if (existingRelation != null)
                {
                    localrelation = (Umbraco.Core.Models.Relation)existingRelation;
                    savedRelations.Add(localrelation);

                    // update comment if different
                    if (localrelation.Comment != relation.Comment)
                        localrelation.Comment = relation.Comment;
                }

                // Saved in both cases, so new relations are inserted and matched ones get their
                // comment updated. Any failure is wrapped in an EnvironmentException that keeps
                // the original as inner exception.
                try
                {
                    _relationService.Save(localrelation);
                }
                catch (Exception e)
                {
                    throw new EnvironmentException($"An error occured when saving the {localrelation.RelationType.Name} relation between parent node Id {localrelation.ParentId} and parent node Id {localrelation.ChildId}.", e);
                }
            }

            // Relations gathered in the first pass that did not come back as matches above are
            // removed, so the local set follows the incoming one.
            foreach (var relationToDelete in updateRelationsToDelete)
            {
                if (!savedRelations.Contains(relationToDelete))
                    _relationService.Delete(relationToDelete);
            }
        }

        /// <summary>
        /// Only these object types are looked up, through the context cache and the entity service.
        /// Every other type fails, which makes GetRelations return nothing.
        /// </summary>
        private Attempt<int> GetIdForKey(Guid key, UmbracoObjectTypes objectType, IContextCache contextCache)
        {
            switch (objectType)
            {
                case UmbracoObjectTypes.Document:
                case UmbracoObjectTypes.Media:
                case UmbracoObjectTypes.MemberType:
                case UmbracoObjectTypes.Template:
                case UmbracoObjectTypes.MediaType:
                case UmbracoObjectTypes.DocumentType:
                case UmbracoObjectTypes.Member:
                case UmbracoObjectTypes.DataType:
                case UmbracoObjectTypes.DocumentTypeContainer:
                    return contextCache.GetEntityIdByKey(_entityService, key, objectType);
                default:
                    return Attempt<int>.Fail();
            }
        }

        private IEnumerable<DeployRelationDto> GetRelationsWhereSourceOrBidiTarget(Guid guid, IContextCache contextCache, bool useCacheForAllRelations)
        {
            var sqlStringBuilder = new StringBuilder(@"SELECT
    n1.uniqueID parentKey,
    n2.uniqueID childKey,
    rel.comment,
    relt.dual,
    n1.nodeObjectType parentObjectType,
    n2.nodeObjectType childObjectType,
    relt.alias,
    relt.typeUniqueId
FROM umbracoRelation rel
JOIN umbracoNode n1 on rel.parentId=n1.id
JOIN umbracoNode n2 on rel.childId=n2.id
JOIN umbracoRelationType relt on rel.relType=relt.id
WHERE 1 = 1");

            var sqlArgs = new List<object>();

            // Append excluded modes
            var excludeAliases = _modes.Where(x => x.Value == RelationMode.Exclude).Select(x => x.Key).ToList();
            // Running parameter index, shared with the key filter appended below, so placeholders
            // and sqlArgs stay aligned.
            var count = 0;
            foreach (var excludeAlias in excludeAliases)
            {
                sqlStringBuilder.Append($" AND relt.alias != @{count}");
                count++;
                sqlArgs.Add(excludeAlias);
            }

            // Cached path: the key filter is not appended, so one query loads every non-excluded
            // relation. The result is stored once per context cache under "Relations", and only
            // the first call rebuilds the object-type flags.
            if (useCacheForAllRelations)
            {
                IDictionary<Guid, IList<DeployRelationDto>> cachedRelations = contextCache.GetOrCreate("Relations", () =>
                    {
                        var selectedRelations = GetRelations(new Sql(sqlStringBuilder.ToString(), sqlArgs.ToArray()));

                        CacheRelationExistingByObjectType(selectedRelations);

                        return GetRelationDtosAsDictionary(selectedRelations);
                    }) ??
                    new Dictionary<Guid, IList<DeployRelationDto>>();

                if (cachedRelations.ContainsKey(guid))
                {
                    return cachedRelations[guid];
                }

                return Enumerable.Empty<DeployRelationDto>();
            }

            // Non-cached path: rows where the key is the parent, or the child of a type marked
            // dual. The key parameter is reused in both conditions.
            sqlStringBuilder.Append(@" AND (n1.uniqueID = @" + count + " OR " +
                  "(n2.uniqueID = @" + count + " AND relt.dual = @" + (count + 1) + "))");
            sqlArgs.Add(guid);
            sqlArgs.Add(true);
            return GetRelations(new Sql(sqlStringBuilder.ToString(), sqlArgs.ToArray()));
        }

        /// <summary>
        /// Runs the query in its own scope and completes it before returning. A null from Fetch
        /// becomes an empty sequence.
        /// </summary>
        private IEnumerable<DeployRelationDto> GetRelations(Sql sql)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var relationDtos =
                            scope.Database.Fetch<DeployRelationDto>(sql)
                            ?? Enumerable.Empty<DeployRelationDto>();

                scope.Complete();
                return relationDtos;
            }
        }

        private void CacheRelationExistingByObjectType(IEnumerable<DeployRelationDto> relationDtos)
        {
            // Cleared first, so the flags describe only the latest full load.
            _entityTypeHasRelationsCache.Clear();

            // A type counts as having relations when it is the parent of any relation, or the
            // child of a bidirectional one. This matches the rows the per-key query would find.
            var objectTypesWithRelations = relationDtos.Select(x => x.ParentObjectType).Distinct().Union(relationDtos.Where(x => x.Bidirectional).Select(x => x.ChildObjectType).Distinct()).Distinct();

            foreach (var objectType in objectTypesWithRelations)
            {
                _entityTypeHasRelationsCache.Add(objectType, true);
            }

            // Every remaining object type is marked false. After this, MayHaveRelations answers
            // from the cache for every type it can map.
            foreach (UmbracoObjectTypes umbracoObjectType in Enum.GetValues(typeof(UmbracoObjectTypes)))
            {
                var objectTypeGuid = ObjectTypes.GetGuid(umbracoObjectType);
                if (!_entityTypeHasRelationsCache.ContainsKey(objectTypeGuid))
                {
                    _entityTypeHasRelationsCache.Add(objectTypeGuid, false);
                }
            }

            var savedValue = string.Join(", ", _entityTypeHasRelationsCache.Select(x => x.Key + ": " + x.Value));
            _logger.Debug<ArtifactRelator>("ArtifactRelator: saved the following entity type has relation cache: " + savedValue);
        }

        /// <summary>
        /// Gets a dictionary with the relation keyed by parent and child keys.
        /// </summary>
        /// <param name="relationDtos">The relation dtos.</param>
        /// <returns>The dictionary.</returns>
        internal static IDictionary<Guid, IList<DeployRelationDto>> GetRelationDtosAsDictionary(IEnumerable<DeployRelationDto> relationDtos)
        {
            var result = new Dictionary<Guid, IList<DeployRelationDto>>();

            // A bidirectional relation is added under both its parent and its child key, so it
            // appears in two lists. A one-way relation is filed only under its parent.
            foreach (var relationDto in relationDtos)
            {
                AddRelation(result, relationDto, relationDto.ParentKey);
                if (relationDto.Bidirectional)
                {
                    AddRelation(result, relationDto, relationDto.ChildKey);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the list on the first occurrence of a key and appends afterwards.
        /// </summary>
        private static void AddRelation(Dictionary<Guid, IList<DeployRelationDto>> result, DeployRelationDto relationDto, Guid key)
        {
            if (!result.ContainsKey(key))
            {
                result.Add(key, new List<DeployRelationDto>() { relationDto });
                return;
            }

            result[key].Add(relationDto);
        }

        /// <summary>
        /// Row shape for the SELECT above. Each Column name matches a column alias in that query,
        /// not a column of umbracoRelation itself.
        /// </summary>
        [TableName("umbracoRelation")]
        internal sealed class DeployRelationDto
        {
            [Column("parentKey")]
            public Guid ParentKey { get; set; }

            [Column("childKey")]
            public Guid ChildKey { get; set; }

            [Column("comment")]
            public string Comment { get; set; }

            /// <summary>
            /// Filled from relt.dual, the flag that lets a relation be found from its child key as
            /// well.
            /// </summary>
            [Column("dual")]
            public bool Bidirectional { get; set; }

            [Column("parentObjectType")]
            public Guid ParentObjectType { get; set; }

            [Column("childObjectType")]
            public Guid ChildObjectType { get; set; }

            [Column("alias")]
            public string TypeAlias { get; set; }

            /// <summary>
            /// Relation type key, used as the Guid of the relation-type Udi in GetRelations.
            /// </summary>
            [Column("typeUniqueId")]
            public Guid TypeKey { get; set; }
        }
    }
}
