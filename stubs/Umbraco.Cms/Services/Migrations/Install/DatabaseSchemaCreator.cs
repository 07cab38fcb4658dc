// Stand-in for the host CMS: creates the CMS tables (the install step that the runtime runs at boot).
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Core.Services.Implement;

namespace Umbraco.Core.Migrations.Install
{
    /// <summary>
    /// Creates the tables of the CMS that do not exist yet, with their base rows.
    /// </summary>
    public class DatabaseSchemaCreator
    {
        /// <summary>
        /// The DTOs of the CMS tables, in creation order.
        /// </summary>
        internal static readonly Type[] OrderedTables =
        {
            typeof(NodeDto),
            typeof(DataTypeDto),
            typeof(RelationTypeDto),
            typeof(RelationDto),
            typeof(DictionaryDto),
            typeof(LanguageTextDto),
            typeof(LanguageDto),
            typeof(NodeDataDto),
            typeof(PropertyTypeGroupDto),
            typeof(PropertyTypeDto),
            typeof(MacroDto),
            typeof(MacroPropertyDto),
            typeof(KeyValueDto),
            typeof(LockDto),
            typeof(UserDto),
            typeof(UserGroupDto),
            typeof(UserGroup2AppDto),
            typeof(User2UserGroupDto),
            typeof(UserStartNodeDto)
        };

        private readonly IUmbracoDatabase _database;
        private readonly ILogger _logger;

        public DatabaseSchemaCreator(IUmbracoDatabase database, ILogger logger)
        {
            _database = database;
            _logger = logger;
        }

        /// <summary>
        /// Creates the missing tables; a table that is created gets its base rows.
        /// </summary>
        public void InitializeDatabaseSchema()
        {
            foreach (var dtoType in GetMissingTables())
            {
                _logger.Info<DatabaseSchemaCreator>("Creating table {TableName}.", NPocoSqlExtensions.TableName(dtoType));
                _database.Execute(_database.SqlContext.SqlSyntax.FormatCreateTable(dtoType));
                InsertBaseRows(dtoType);
            }
        }

        /// <summary>
        /// Gets the DTOs of the CMS tables that the database does not hold yet, in creation order.
        /// </summary>
        internal IList<Type> GetMissingTables()
        {
            var existing = _database.SqlContext.SqlSyntax.GetTablesInSchema(_database).ToList();
            return OrderedTables.Where(dtoType => !existing.Any(x => string.Equals(x, NPocoSqlExtensions.TableName(dtoType), StringComparison.OrdinalIgnoreCase))).ToList();
        }

        private void InsertBaseRows(Type dtoType)
        {
            if (dtoType == typeof(NodeDto))
            {
                // the root of every tree, and the recycle bins of content and media
                InsertNode(Constants.System.Root, "-1", 0, "SYSTEM DATA: master root", null);
                InsertNode(NodeStore.RecycleBinContent, "-1,-20", 0, "Recycle Bin", ObjectTypes.GetGuid(UmbracoObjectTypes.RecycleBin));
                InsertNode(NodeStore.RecycleBinMedia, "-1,-21", 0, "Recycle Bin", ObjectTypes.GetGuid(UmbracoObjectTypes.RecycleBin));
            }
            else if (dtoType == typeof(LanguageDto))
            {
                // the language that the CMS installs as the default one
                _database.Insert(new LanguageDto { IsoCode = "en-US", CultureName = "English (United States)", IsDefault = true });
            }
            else if (dtoType == typeof(UserGroupDto))
            {
                foreach (var alias in new[] { "admin", "writer", "editor", "translator", "sensitiveData" })
                {
                    _database.Insert(new UserGroupDto
                    {
                        Alias = alias,
                        Name = alias,
                        DefaultPermissions = string.Empty,
                        CreateDate = DateTime.Now,
                        UpdateDate = DateTime.Now,
                        StartContentId = -1,
                        StartMediaId = -1
                    });
                }
            }
            else if (dtoType == typeof(UserGroup2AppDto))
            {
                // the administrators may use every section
                InsertSections("admin", Constants.Applications.Content, "media", Constants.Applications.Settings, "packages", "users", "member", "forms", "translation");
                InsertSections("editor", Constants.Applications.Content, "media");
                InsertSections("writer", Constants.Applications.Content);
                InsertSections("translator", "translation");
            }
        }

        private void InsertSections(string groupAlias, params string[] sections)
        {
            var groupId = _database.Fetch<int>("SELECT id FROM umbracoUserGroup WHERE userGroupAlias = @0", groupAlias).FirstOrDefault();
            if (groupId == 0)
                return;
            foreach (var section in sections)
                _database.Insert(new UserGroup2AppDto { UserGroupId = groupId, AppAlias = section });
        }

        private void InsertNode(int id, string path, int level, string text, Guid? objectType)
        {
            _database.Execute("INSERT INTO umbracoNode (id, uniqueId, parentId, level, path, sortOrder, trashed, nodeUser, text, nodeObjectType, createDate) VALUES (@0, @1, @2, @3, @4, @5, @6, @7, @8, @9, @10)",
                id, Guid.NewGuid(), Constants.System.Root, level, path, 0, false, -1, text, objectType, DateTime.Now);
        }
    }
}
