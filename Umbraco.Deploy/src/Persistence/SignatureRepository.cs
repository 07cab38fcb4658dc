using System;
using System.Collections.Generic;
using System.Linq;
using NPoco;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.DatabaseAnnotations;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Persistence
{
    /// <summary>
    /// Represents the artifact signatures repository.
    /// </summary>
    internal class SignatureRepository : ISignatureRepository
    {
        private readonly IScopeAccessor _scopeAccessor;
        private readonly IDeploySettings _settings;
        private readonly ILogger _logger;

        /// <summary>
        /// Non-null only while writes are suspended; every method then works on this in-memory map
        /// instead of the database.
        /// </summary>
        private Dictionary<Udi, IArtifactSignature> _signatures;

        public SignatureRepository(IScopeAccessor scopeAccessor, IDeploySettings settings, ILogger logger)
        {
            _scopeAccessor = scopeAccessor;
            _settings = settings;
            _logger = logger;
        }

        protected IScope AmbientScope
        {
            get
            {
                var scope = _scopeAccessor.AmbientScope;
                if (scope == null)
                {
                    throw new InvalidOperationException("Cannot run a repository without an ambient scope.");
                }

                return scope;
            }
        }

        protected IUmbracoDatabase Database => AmbientScope.Database;
        protected ISqlContext SqlContext => AmbientScope.SqlContext;
        protected Sql<ISqlContext> Sql() => SqlContext.Sql();
        protected Sql<ISqlContext> Sql(string sql, params object[] args) => SqlContext.Sql(sql, args);

        /// <summary>
        /// Suspends writing signatures to the database.
        /// </summary>
        /// <remarks>
        /// <para>This is for use by deploy services.</para>
        /// </remarks>
        public void SuspendDatabase()
        {
            // Suspending twice would drop the pending map, so nesting is refused.
            if (_signatures != null) throw new InvalidOperationException();
            _signatures = new Dictionary<Udi, IArtifactSignature>();
        }

        /// <summary>
        /// Resumes writing signatures to the database.
        /// </summary>
        /// <remarks>
        /// <para>This is for use by deploy services.</para>
        /// </remarks>
        public void ResumeDatabase()
        {
            if (_signatures == null) throw new InvalidOperationException();
            // Resuming replaces the whole table with the in-memory set, so signatures removed
            // while suspended are also gone from the database.
            var signatures = _signatures;
            _signatures = null;
            DeleteSignatures();
            SetSignatures(signatures.Values);
        }

        /// <summary>
        /// Gets the signature of an artefact.
        /// </summary>
        /// <param name="udi">The unique identifier of the item.</param>
        /// <returns>The signature of the item.</returns>
        public IArtifactSignature GetSignature(Udi udi)
        {
            // With cache reads disabled every lookup misses, so callers always recompute
            // checksums.
            if (!_settings.EnableSignatureCacheReads)
                return null;

            if (_signatures != null)
                return _signatures.TryGetValue(udi, out var signature) ? signature : null;

            var udiString = udi.ToString();
            var sql = Sql()
                .Select("udi, nodeId, checksum, sourceUdi, targetUdi, ordering, mode")
                .From<SignatureDto>()
                .LeftJoin<DependencyDto>()
                    .On<SignatureDto, DependencyDto>(left => left.Udi, right => right.SourceUdi)
                .Where<SignatureDto>(x => x.Udi == udiString);

            var dto = Database.FetchOneToMany<SignatureDto>(x => x.DependencyDtos, sql).FirstOrDefault();
            var artifactSignature = dto == null
                ? null
                : new ArtifactSignature(udi, dto.Checksum,
                    dto.DependencyDtos.Where(y => !string.IsNullOrWhiteSpace(y.SourceUdi)).Select(x => new ArtifactDependency(Udi.Parse(x.TargetUdi), x.Ordering, (ArtifactDependencyMode) x.Mode)).ToArray());

            _logger.Debug<SignatureRepository>("GetSignature for {udi} = {signature}.", udi, artifactSignature);

            return artifactSignature;
        }

        /// <summary>
        /// Gets the signatures of a list of items.
        /// </summary>
        /// <param name="udis">The unique identifiers of the items.</param>
        /// <returns>The signatures of the items.</returns>
        public IEnumerable<IArtifactSignature> GetSignatures(IEnumerable<Udi> udis)
        {
            if (!_settings.EnableSignatureCacheReads)
                return Enumerable.Empty<IArtifactSignature>();

            if (_signatures != null)
                return udis.Select(x => _signatures.TryGetValue(x, out var signature) ? signature : null).WhereNotNull();

            var udiStrings = udis.Select(x => x.ToString()).ToArray();

            // An empty IN list would be invalid SQL, so no query is sent.
            if (udiStrings.Length == 0)
                return Enumerable.Empty<IArtifactSignature>();

            // eagerly read as else SelectMany fails with opened reader for { found only 496 Checksum / Dependency rows for 558 Signature rows }
            var signatures = udiStrings.SelectByGroups(udiStringGroup =>
            {
                var sql = Sql()
                    .Select("udi, nodeId, checksum, sourceUdi, targetUdi, ordering, mode")
                    .From<SignatureDto>()
                    .LeftJoin<DependencyDto>()
                        .On<SignatureDto, DependencyDto>(left => left.Udi, right => right.SourceUdi)
                    .WhereIn<SignatureDto>(x => x.Udi, udiStringGroup);

                return Database.FetchOneToMany<SignatureDto>(x => x.DependencyDtos, sql).Select(x =>
                    new ArtifactSignature(Udi.Parse(x.Udi), x.Checksum,
                        x.DependencyDtos.Where(y => !string.IsNullOrWhiteSpace(y.SourceUdi)).Select(y => new ArtifactDependency(Udi.Parse(y.TargetUdi), y.Ordering, (ArtifactDependencyMode) y.Mode)).ToArray()));
            }, 2000).ToArray();

            _logger.Debug<SignatureRepository>("Get {signaturesLength} signatures for {udiStringsLength} udis.", signatures.Length, udiStrings.Length);

            return signatures;
        }

        /// <summary>
        /// Sets the signature of an artefact.
        /// </summary>
        /// <param name="signature">The signature to set.</param>
        public void SetSignature(IArtifactSignature signature)
        {
            if (_signatures != null)
            {
                _signatures[signature.Udi] = signature;
                return;
            }

            var udiString = signature.Udi.ToString();

            // Dependencies go first so no row still points at a source whose signature is being
            // removed.
            var sql1 = Sql()
                .Where<DependencyDto>(x => x.SourceUdi == udiString);
            Database.Delete<DependencyDto>(sql1);

            var sql2 = Sql()
                .Where<SignatureDto>(x => x.Udi == udiString);
            Database.Delete<SignatureDto>(sql2);

            // Node id is always -1 here; the column is non-null but lookups never read it.
            Database.Insert(new SignatureDto
            {
                Udi = udiString,
                Checksum = signature.Checksum,
                NodeId = -1
            });

            Database.BulkInsertRecords(signature.Dependencies
                .Where(x => x.Udi != signature.Udi)
                .Select(x => new DependencyDto
                {
                    SourceUdi = udiString,
                    TargetUdi = x.Udi.ToString(),
                    Ordering = x.Ordering,
                    Mode = (int) x.Mode
                }), true);

            _logger.Debug<SignatureRepository>("Set signature for {udi}.", signature.Udi);
        }

        /// <summary>
        /// Sets the signatures of several items.
        /// </summary>
        /// <param name="signatures">The signatures of the items.</param>
        public void SetSignatures(IEnumerable<IArtifactSignature> signatures)
        {
            if (_signatures != null)
            {
                foreach (var signature in signatures)
                    _signatures[signature.Udi] = signature;
                return;
            }

            var udiStrings = new HashSet<string>();
            var signatureDtos = new List<SignatureDto>();
            var dependencyDtos = new List<DependencyDto>();
            foreach (var signature in signatures)
            {
                var udiString = signature.Udi.ToString();
                // A duplicate udi keeps the first signature and ignores later ones.
                if (!udiStrings.Add(udiString)) continue; // only sets a signature once

                // set all signatures
                signatureDtos.Add(new SignatureDto
                {
                    Udi = udiString,
                    Checksum = signature.Checksum,
                    NodeId = -1
                });

                // set all (src,tgt) dependencies
                dependencyDtos.AddRange(signature.Dependencies
                    .Where(x => x.Udi != signature.Udi)
                    .Select(x => new DependencyDto
                    {
                        SourceUdi = udiString,
                        TargetUdi = x.Udi.ToString(),
                        Ordering = x.Ordering,
                        Mode = (int) x.Mode
                    }));
            }
            if (udiStrings.Count == 0) return;

            // One or two signatures use row-by-row insert; larger sets are bulk inserted.
            if (udiStrings.Count < 3)
            {
                // this is the way we do it for SetSignature
                //  but it seems that bulk-inserting 1 signature does not work and leaves an empty signature behind

                var sql1 = Sql().WhereIn<DependencyDto>(x => x.SourceUdi, udiStrings);
                Database.Delete<DependencyDto>(sql1);

                foreach (var dto in signatureDtos)
                    Database.Delete<SignatureDto>(dto);

                foreach (var dto in signatureDtos)
                    Database.Insert(dto);

                Database.BulkInsertRecords(dependencyDtos, true);
            }
            else
            {
                // delete each set individually, as else SQL may be too long and fail
                // huge descendants structures of 50+ items will be ok
                foreach (var udiStringsGroup in udiStrings.InGroupsOf(2000))
                {
                    var udiStringsArray = udiStringsGroup.ToArray();

                    var sql1 =  Sql()
                        .WhereIn<DependencyDto>(x => x.SourceUdi, udiStringsArray);
                    Database.Delete<DependencyDto>(sql1);

                    var sql2 = Sql()
                        .WhereIn<SignatureDto>(x => x.Udi, udiStringsArray);

                    Database.Delete<SignatureDto>(sql2);

                }

                // Inserted only after every delete round, so no new row is removed by a later
                // batch.
                Database.BulkInsertRecords(signatureDtos, true);
                Database.BulkInsertRecords(dependencyDtos, true);
            }

            _logger.Debug<SignatureRepository>("Set {count} signatures.", udiStrings.Count);
        }

        /// <summary>
        /// Deletes the signature of an artefact.
        /// </summary>
        /// <param name="udi">The unique identifier of the item.</param>
        public void DeleteSignature(Udi udi)
        {
            if (_signatures != null)
            {
                _signatures.Remove(udi);
                return;
            }

            var udiString = udi.ToString();
            var sql = Sql()
                .Where<SignatureDto>(x => x.Udi == udiString);
            // Only the signature row is deleted; its dependency rows stay until the udi is set
            // again.
            Database.Delete<SignatureDto>(sql);
        }

        public void DeleteSignatures(IEnumerable<Udi> udis)
        {
            if (_signatures != null)
            {
                foreach (var udi in udis)
                    _signatures.Remove(udi);
                return;
            }

            // Distinct keeps repeated udis from using up parameters within a batch.
            var udisString = udis.Select(x => x.ToString()).Distinct();
            foreach (var batch in udisString.InGroupsOf(2000))
            {
                var udiStrings = batch.ToArray();
                var sql = Sql()
                    .WhereIn<SignatureDto>(x => x.Udi, udiStrings);
                Database.Delete<SignatureDto>(sql);
            }
        }

        /// <summary>
        /// Deletes all signatures.
        /// </summary>
        public void DeleteSignatures()
        {
            if (_signatures != null)
            {
                _signatures.Clear();
                return;
            }
            Database.ClearDeploySignatures();
        }

        /// <summary>
        /// Gets the entities that would have had a dependency on a target entities with a specified value.
        /// </summary>
        /// <param name="targets">The Udi of the entities that would have been the target of the dependency.</param>
        /// <param name="sourceUdis">The Udi entities to restrict the query onto.</param>
        /// <returns>The Udis of the entities that had a dependency on the target entities with the specified value.</returns>
        public IDictionary<Udi, IList<Udi>> GetSourceDependencies(IEnumerable<Udi> targets, IEnumerable<Udi> sourceUdis)
        {
            var targetUdis = targets.Select(x => x.ToString()).ToList();
            // Targets go in one unbatched IN list next to up to 2000 source udis, so this limit is
            // checked before any query.
            if (targetUdis.Count > 2100) throw new InvalidOperationException($"Too many target UDIs ({targetUdis.Count}), the method cannot execute.");

            var dependencies = new Dictionary<Udi, IList<Udi>>();
            foreach (var batch in sourceUdis.InGroupsOf(2000))
            {
                var udis = batch.Select(x => x.ToString()).ToArray();

                var sql = Sql().Select("*").From<DependencyDto>()
                    .WhereIn<DependencyDto>(x => x.SourceUdi, udis)
                    .WhereIn<DependencyDto>(x => x.TargetUdi, targetUdis);

                // The result is keyed by target; each source is listed under every target it
                // depends on.
                foreach (var dependency in Database.Query<DependencyDto>(sql))
                {
                    var tgtUdi = Udi.Parse(dependency.TargetUdi);
                    var srcUdi = Udi.Parse(dependency.SourceUdi);
                    if (dependencies.TryGetValue(tgtUdi, out var dependenciesForTarget))
                        dependenciesForTarget.Add(srcUdi);
                    else
                        dependencies.Add(tgtUdi, new List<Udi> {srcUdi});
                }
            }

            return dependencies;
        }
    }
}
