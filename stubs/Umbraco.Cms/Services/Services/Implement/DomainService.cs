// Stand-in for the host CMS: the domain service, keeping the domains and cultures assigned to documents in umbracoDomain.
using System;
using System.Collections.Generic;
using System.Linq;
using NPoco;
using Umbraco.Core.Events;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Services.Implement
{
    /// <summary>
    /// Implements <see cref="IDomainService"/> over the table umbracoDomain.
    /// </summary>
    public class DomainService : IDomainService
    {
        private const string Columns = "id INTEGER PRIMARY KEY AUTOINCREMENT, domainDefaultLanguage INTEGER NULL, domainRootStructureID INTEGER NULL, domainName NVARCHAR(255) NOT NULL";

        private readonly IScopeProvider _scopeProvider;

        public DomainService(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        /// <summary>
        /// Occurs after domains are saved.
        /// </summary>
        public static event TypedEventHandler<IDomainService, SaveEventArgs<IDomain>> Saved;

        /// <summary>
        /// Occurs after domains are deleted.
        /// </summary>
        public static event TypedEventHandler<IDomainService, DeleteEventArgs<IDomain>> Deleted;

        public IDomain GetById(int id)
            => Read(db => Build(db.Fetch<DomainDto>("SELECT * FROM umbracoDomain WHERE id = @0", id).FirstOrDefault()));

        /// <summary>
        /// Gets the domains of a document; wildcard domains (culture only, "*id") only when asked for.
        /// </summary>
        public IEnumerable<IDomain> GetAssignedDomains(int contentId, bool includeWildcards)
            => Read(db => db.Fetch<DomainDto>("SELECT * FROM umbracoDomain WHERE domainRootStructureID = @0 ORDER BY id", contentId)
                .Select(Build)
                .Where(x => includeWildcards || !x.IsWildcard)
                .ToList());

        /// <summary>
        /// Saves a domain; a name that another domain has already fails.
        /// </summary>
        public Attempt<OperationResult> Save(IDomain domainEntity)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                EnsureTable(db);
                if (db.Fetch<DomainDto>("SELECT * FROM umbracoDomain WHERE domainName = @0 COLLATE NOCASE AND id <> @1", domainEntity.DomainName, domainEntity.Id).Any())
                {
                    scope.Complete();
                    return OperationResult.Attempt(OperationResultType.FailedDuplicateKey);
                }

                var dto = domainEntity.HasIdentity
                    ? db.Fetch<DomainDto>("SELECT * FROM umbracoDomain WHERE id = @0", domainEntity.Id).FirstOrDefault()
                    : null;
                var isNew = dto == null;
                dto = dto ?? new DomainDto();
                dto.DomainName = domainEntity.DomainName;
                dto.DefaultLanguage = domainEntity.LanguageId;
                dto.RootStructureId = domainEntity.RootContentId;
                if (isNew) db.Insert(dto);
                else db.Update(dto);
                domainEntity.Id = dto.Id;
                domainEntity.UpdateDate = DateTime.Now;
                NodeStore.Raise(scope, Saved, this, new SaveEventArgs<IDomain>(domainEntity, false), nameof(Saved));
                scope.Complete();
            }
            return OperationResult.Attempt(OperationResultType.Success);
        }

        /// <summary>
        /// Deletes and raises only Deleted, and Save raises only Saved. Umbraco's domain service
        /// first raises cancellable Deleting and Saving events, whose handlers can stop the change;
        /// this stub has no such events.
        /// </summary>
        public Attempt<OperationResult> Delete(IDomain domain)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                EnsureTable(scope.Database);
                scope.Database.Execute("DELETE FROM umbracoDomain WHERE id = @0", domain.Id);
                NodeStore.Raise(scope, Deleted, this, new DeleteEventArgs<IDomain>(domain, false), nameof(Deleted));
                scope.Complete();
            }
            return OperationResult.Attempt(OperationResultType.Success);
        }

        private static IDomain Build(DomainDto dto)
            => dto == null ? null : new UmbracoDomain(dto.DomainName)
            {
                Id = dto.Id,
                LanguageId = dto.DefaultLanguage,
                RootContentId = dto.RootStructureId
            };

        /// <summary>
        /// This stub creates umbracoDomain when it is missing, before every read, save and delete.
        /// Umbraco's domain service never creates tables; the schema comes from installation.
        /// </summary>
        private static void EnsureTable(IUmbracoDatabase db)
            => NodeStore.EnsureTable(db, "umbracoDomain", Columns);

        private T Read<T>(Func<IUmbracoDatabase, T> read)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                EnsureTable(scope.Database);
                var result = read(scope.Database);
                scope.Complete();
                return result;
            }
        }

        /// <summary>
        /// A row of umbracoDomain.
        /// </summary>
        [TableName("umbracoDomain")]
        [PrimaryKey("id")]
        [ExplicitColumns]
        public class DomainDto
        {
            [Column("id")]
            public int Id { get; set; }

            [Column("domainDefaultLanguage")]
            public int? DefaultLanguage { get; set; }

            [Column("domainRootStructureID")]
            public int? RootStructureId { get; set; }

            [Column("domainName")]
            public string DomainName { get; set; }
        }
    }
}
