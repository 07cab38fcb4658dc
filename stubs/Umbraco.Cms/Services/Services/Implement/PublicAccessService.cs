// Stand-in for the host CMS: the public access service, keeping the protection of documents in umbracoAccess and
// umbracoAccessRule.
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
    /// Implements <see cref="IPublicAccessService"/> over the tables umbracoAccess and umbracoAccessRule.
    /// </summary>
    public class PublicAccessService : IPublicAccessService
    {
        private const string AccessColumns = "id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, nodeId INTEGER NOT NULL, loginNodeId INTEGER NOT NULL, noAccessNodeId INTEGER NOT NULL, createDate DATETIME NOT NULL, updateDate DATETIME NOT NULL";
        private const string RuleColumns = "id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, accessId UNIQUEIDENTIFIER NOT NULL, ruleValue NVARCHAR(255) NOT NULL, ruleType NVARCHAR(255) NOT NULL, createDate DATETIME NOT NULL, updateDate DATETIME NOT NULL";

        private readonly IScopeProvider _scopeProvider;
        private readonly IContentService _contentService;

        public PublicAccessService(IScopeProvider scopeProvider, IContentService contentService)
        {
            _scopeProvider = scopeProvider;
            _contentService = contentService;
        }

        /// <summary>
        /// Occurs after entries are saved.
        /// </summary>
        public static event TypedEventHandler<IPublicAccessService, SaveEventArgs<PublicAccessEntry>> Saved;

        /// <summary>
        /// Occurs after entries are deleted.
        /// </summary>
        public static event TypedEventHandler<IPublicAccessService, DeleteEventArgs<PublicAccessEntry>> Deleted;

        /// <summary>
        /// Gets every entry whose protected, login and no-access documents exist.
        /// </summary>
        public IEnumerable<PublicAccessEntry> GetAll()
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                EnsureTables(db);
                var rules = db.Fetch<AccessRuleDto>("SELECT * FROM umbracoAccessRule ORDER BY createDate").ToLookup(x => x.AccessId);
                var entries = new List<PublicAccessEntry>();
                foreach (var dto in db.Fetch<AccessDto>("SELECT * FROM umbracoAccess ORDER BY createDate"))
                {
                    var protectedNode = _contentService.GetById(dto.NodeId);
                    var loginNode = _contentService.GetById(dto.LoginNodeId);
                    var noAccessNode = _contentService.GetById(dto.NoAccessNodeId);
                    if (protectedNode == null || loginNode == null || noAccessNode == null) continue;
                    var entry = new PublicAccessEntry(protectedNode, loginNode, noAccessNode,
                        rules[dto.Id].Select(x => new PublicAccessRule { Key = x.Id, RuleValue = x.RuleValue, RuleType = x.RuleType }));
                    entry.Key = dto.Id;
                    entry.CreateDate = dto.CreateDate;
                    entry.UpdateDate = dto.UpdateDate;
                    foreach (var rule in entry.Rules)
                        rule.AccessEntryId = dto.Id;
                    entries.Add(entry);
                }
                scope.Complete();
                return entries;
            }
        }

        /// <summary>
        /// Saves an entry with its rules (the rules it no longer has are removed).
        /// </summary>
        public Attempt<OperationResult> Save(PublicAccessEntry entry)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var db = scope.Database;
                EnsureTables(db);
                if (entry.Key == Guid.Empty) entry.Key = Guid.NewGuid();
                entry.UpdateDate = DateTime.Now;
                if (db.Execute("UPDATE umbracoAccess SET nodeId = @0, loginNodeId = @1, noAccessNodeId = @2, updateDate = @3 WHERE id = @4",
                        entry.ProtectedNodeId, entry.LoginNodeId, entry.NoAccessNodeId, entry.UpdateDate, entry.Key) == 0)
                {
                    db.Execute("INSERT INTO umbracoAccess (id, nodeId, loginNodeId, noAccessNodeId, createDate, updateDate) VALUES (@0, @1, @2, @3, @4, @5)",
                        entry.Key, entry.ProtectedNodeId, entry.LoginNodeId, entry.NoAccessNodeId, entry.CreateDate, entry.UpdateDate);
                }

                db.Execute("DELETE FROM umbracoAccessRule WHERE accessId = @0", entry.Key);
                foreach (var rule in entry.Rules)
                {
                    if (rule.Key == Guid.Empty) rule.Key = Guid.NewGuid();
                    rule.AccessEntryId = entry.Key;
                    db.Execute("INSERT INTO umbracoAccessRule (id, accessId, ruleValue, ruleType, createDate, updateDate) VALUES (@0, @1, @2, @3, @4, @5)",
                        rule.Key, entry.Key, rule.RuleValue, rule.RuleType, rule.CreateDate, rule.UpdateDate);
                }

                // Save here always reports success and raises only Saved; the CMS service first
                // raises a cancellable Saving event and returns a cancelled result when a handler
                // cancels it.
                NodeStore.Raise(scope, Saved, this, new SaveEventArgs<PublicAccessEntry>(entry, false), nameof(Saved));
                scope.Complete();
            }
            return OperationResult.Attempt(OperationResultType.Success);
        }

        private static void EnsureTables(IUmbracoDatabase db)
        {
            // The CMS service relies on tables created at install; this stub instead calls
            // NodeStore.EnsureTable for both tables before every read and write.
            NodeStore.EnsureTable(db, "umbracoAccess", AccessColumns);
            NodeStore.EnsureTable(db, "umbracoAccessRule", RuleColumns);
        }

        /// <summary>
        /// A row of umbracoAccess.
        /// </summary>
        [TableName("umbracoAccess")]
        [PrimaryKey("id", AutoIncrement = false)]
        [ExplicitColumns]
        public class AccessDto
        {
            [Column("id")]
            public Guid Id { get; set; }

            [Column("nodeId")]
            public int NodeId { get; set; }

            [Column("loginNodeId")]
            public int LoginNodeId { get; set; }

            [Column("noAccessNodeId")]
            public int NoAccessNodeId { get; set; }

            [Column("createDate")]
            public DateTime CreateDate { get; set; }

            [Column("updateDate")]
            public DateTime UpdateDate { get; set; }
        }

        /// <summary>
        /// A row of umbracoAccessRule.
        /// </summary>
        [TableName("umbracoAccessRule")]
        [PrimaryKey("id", AutoIncrement = false)]
        [ExplicitColumns]
        public class AccessRuleDto
        {
            [Column("id")]
            public Guid Id { get; set; }

            [Column("accessId")]
            public Guid AccessId { get; set; }

            [Column("ruleValue")]
            public string RuleValue { get; set; }

            [Column("ruleType")]
            public string RuleType { get; set; }
        }
    }
}
