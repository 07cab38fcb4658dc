/*
 * Makes the ids of dictionary items in the database match the keys stored in dictionary artifacts
 * read from the UDA files at Path. Inside one deploy scope it turns off the two foreign keys on
 * cmsDictionary and cmsLanguageText and deletes rows that repeat a Key. It then rewrites each
 * mismatched id along with every parent and language-text reference to it, removes rows left
 * without a parent or item, and turns the foreign keys back on. Progress goes both to the work
 * item's log lines and to the logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core.Logging;
using Umbraco.Core.Deploy;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Persistence;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Support
{
    public class RepairDictionaryIdsWorkItem : LoggingWorkItemBase
    {
        private readonly IDeployScopeProvider _deployScopeProvider;
        private readonly ILogger _logger;

        public RepairDictionaryIdsWorkItem(IDeployScopeProvider deployScopeProvider, ILogger logger)
            :base(logger)
        {
            _deployScopeProvider = deployScopeProvider;
            _logger = logger;
        }

        /// <summary>
        /// Location passed to DiskService.ReadArtifacts; it must be set before ExecuteAsync runs.
        /// </summary>
        public string Path { get; set; }

        public override Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();
            Initialize(context, token);

            var artifacts = DiskService.ReadArtifacts(Path)
                .Where(x => x is DictionaryItemArtifact)
                .ToArray();

            // With no dictionary artifacts, the database is left untouched and only the log lines
            // are written.
            if (artifacts.Length == 0)
            {
                AppendLogLine("NO DICTIONARY ITEMS FOUND IN UDA FILES.");
                _logger.Info<RepairDictionaryIdsWorkItem>("No dictionary items found in UDA files.");
            }
            else
            {
                using (var scope = _deployScopeProvider.CreateDeployScope(false))
                {
                    AppendLogLine("REPAIRING INCONSISTENT DICTIONARY GUIDS USING UDA FILES.");
                    _logger.Info<RepairDictionaryIdsWorkItem>("Attempting to repair inconsistent dictionary GUIDs using UDA files.");

                    var db = scope.Database;

                    // temp. disable referential integrity
                    AppendLogLine("TEMPORARILY DISABLING TABLE CONSTRAINTS.");
                    _logger.Info<RepairDictionaryIdsWorkItem>("Temporarily disabling table constraints.");
                    // NOCHECK lets id and parent values change one statement at a time, without
                    // each update breaking a reference held by another row.
                    db.Execute("ALTER TABLE cmsDictionary NOCHECK CONSTRAINT FK_cmsDictionary_cmsDictionary_id");
                    db.Execute("ALTER TABLE cmsLanguageText NOCHECK CONSTRAINT FK_cmsLanguageText_cmsDictionary_id");

                    // delete ALL duplicate items (same key) - not just most recent per baseline date
                    // because there's no date in cmsDictionary items...

                    var items = db.Fetch<DictionaryDto>("SELECT * FROM [cmsDictionary]").ToArray();

                    var distinctItems = new List<DictionaryDto>();
                    // The first row returned for each Key survives and later ones are deleted. The
                    // query has no ORDER BY, so which row comes first depends on the database.
                    // Removing repeats first means each key lookup below matches a single row.
                    foreach (var item in items)
                    {
                        if (distinctItems.Any(x => x.Key == item.Key))
                        {
                            db.Delete<DictionaryDto>(item.PrimaryKey); // kill it
                            _logger.Info<RepairDictionaryIdsWorkItem>("Deleted {Key} with primary key {PrimaryKey}.", item.Key, item.PrimaryKey);
                        }
                        else
                            distinctItems.Add(item);
                    }

                    foreach (DictionaryItemArtifact artifact in artifacts)
                    {
                        // ExecuteScalar gives Guid.Empty when no row matches, which marks the item
                        // as missing.
                        var itemId = db.ExecuteScalar<Guid>("SELECT id FROM cmsDictionary WHERE [key] = @0", artifact.ItemKey);
                        if (itemId == Guid.Empty)
                        {
                            AppendLogLine($"DICTIONARY ITEM WITH ITEMKEY: '{artifact.ItemKey}' WAS NOT FOUND IN DATABASE - SKIPPING."
                                );
                            _logger.Info<RepairDictionaryIdsWorkItem>("Dictionary item with itemkey {DictionaryItemKey} was not found in database - skipping.", artifact.ItemKey);
                        }
                        else if (itemId != artifact.Key)
                        {
                            AppendLogLine($"UPDATING: '{artifact.ItemKey}' ({itemId} -> {artifact.Key}).");
                            _logger.Info<RepairDictionaryIdsWorkItem>("Updating {DictionaryItemKey} {DatabaseId} -> {DictionaryKey}", artifact.ItemKey, itemId, artifact.Key);
                            // The same old id is replaced in the row itself, in the parent column
                            // of its children, and in the language texts, so references stay
                            // consistent once the constraints are checked again.
                            db.Execute("UPDATE cmsDictionary SET id = @0 WHERE id = @1", artifact.Key, itemId);
                            db.Execute("UPDATE cmsDictionary SET parent = @0 WHERE parent = @1", artifact.Key, itemId);
                            db.Execute("UPDATE cmsLanguageText SET UniqueId = @0 WHERE UniqueId = @1", artifact.Key, itemId);
                        }
                    }

                    // Orphans are removed before the constraints are re-checked, because WITH
                    // CHECK validates existing rows and would fail on any dangling reference.
                    // Repeated until nothing is deleted, so descendants of removed items go too.
                    while (db.Execute(@"DELETE FROM [cmsDictionary] WHERE [parent] NOT IN (SELECT [id] FROM [cmsDictionary])") > 0)
                    {
                    }
                    // A row whose parent is NULL is not matched by NOT IN, so the loop above keeps
                    // it. This statement then clears texts whose item is gone, including those of
                    // the duplicates deleted earlier.
                    db.Execute(@"DELETE FROM [cmsLanguageText] WHERE UniqueId NOT IN (SELECT [id] FROM [cmsDictionary])");

                    // re-enable referential integrity
                    AppendLogLine("REENABLING TABLE CONSTRAINTS.");
                    _logger.Info<RepairDictionaryIdsWorkItem>("Reenabling table constraints.");
                    db.Execute("ALTER TABLE cmsDictionary WITH CHECK CHECK CONSTRAINT FK_cmsDictionary_cmsDictionary_id");
                    db.Execute("ALTER TABLE cmsLanguageText WITH CHECK CHECK CONSTRAINT FK_cmsLanguageText_cmsDictionary_id");

                    // Reached only if every statement above ran without throwing; an exception
                    // skips Complete when the scope is disposed.
                    scope.Complete();
                }
            }

            AppendLogLine();
            AppendLogLine("DONE.");

            return Async.CompletedTask;
        }
    }
}
