using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations.Install;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Dtos;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Artifacts.ContentType;
using Umbraco.Deploy.Cloud.Models;
using Umbraco.Deploy.Disk;


// ReSharper disable RedundantTypeArgumentsOfMethod

namespace Umbraco.Deploy.Cloud.Initializing
{
    /// <summary>
    /// Provides database utilities.
    /// </summary>
    internal class DatabaseUtilities
    {
        private readonly ConnectionStringUtilities _csu;
        private readonly IUmbracoDatabaseFactory _databaseFactory;
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseUtilities"/> class.
        /// </summary>
        public DatabaseUtilities(ConnectionStringUtilities csu, IUmbracoDatabaseFactory databaseFactory, ILogger logger)
        {
            _csu = csu;
            _databaseFactory = databaseFactory;
            _logger = logger;
        }

        /// <summary>
        /// The schema creation runs inside one transaction, so tables are only committed if
        /// InitializeDatabaseSchema completes. Calling it on a database that already has the schema
        /// leaves the schema as it is.
        /// </summary>
        private void InitializeDatabase(IUmbracoDatabase database)
        {
            database.BeginTransaction();
            var creator = new DatabaseSchemaCreator(database, _logger);
            creator.InitializeDatabaseSchema(); // won't do anything if schema is already there
            database.CompleteTransaction();
        }

        /// <summary>
        /// The default content and data types are realigned before the users are inserted. Both
        /// steps run on the same open database, and both run only right after the schema has been
        /// initialized.
        /// </summary>
        private void PrepareDatabaseForDeploy(IUmbracoDatabase database)
        {
            CleanDefaultUmbracoData(database);

            // Insert Cloud users - to make default Cloud users work
            var cloudUserInitializer = new CloudUsersInitializer(_csu.BaseDirectory, _logger);
            cloudUserInitializer.InsertUsers(database, true);
        }

        /// <summary>
        /// The artifacts are read from disk once and materialized into a list. Both checks below
        /// enumerate them again, and the list avoids a second read of the directory.
        /// </summary>
        private void CleanDefaultUmbracoData(IUmbracoDatabase database)
        {
            // Fix default data types & content types
            var artifacts = DiskService.ReadKnownTypeArtifacts(DiskService.GetArtifactDirectory()).ToList();
            // Content types are handled before data types. Each step only rewrites umbracoNode
            // rows, so neither depends on the other's result.
            CheckAndUpdateDefaultContenTypes(artifacts, database);
            CheckAndUpdateDefaultDataTypes(artifacts, database);
        }

        /// <summary>
        /// Each call pairs a built-in type alias with the fixed id it gets at install. If the
        /// deployment files hold a type with that alias under another id, the database row is
        /// re-keyed to match the files.
        /// </summary>
        private void CheckAndUpdateDefaultContenTypes(List<IArtifact> artifacts, IUmbracoDatabase database)
        {
            CheckAndUpdateDefaultContentType<MemberTypeArtifact>(artifacts, Constants.UdiEntityType.MemberType, new Guid("d59be02f-1df9-4228-aa1e-01917d806cda"), "Member", database);
            CheckAndUpdateDefaultContentType<MediaTypeArtifact>(artifacts, Constants.UdiEntityType.MediaType, new Guid("4c52d8ab-54e6-40cd-999c-7a5f24903e4d"), "File", database);
            CheckAndUpdateDefaultContentType<MediaTypeArtifact>(artifacts, Constants.UdiEntityType.MediaType, new Guid("f38bd2d7-65d0-48e6-95dc-87ce06ec2d3d"), "Folder", database);
            CheckAndUpdateDefaultContentType<MediaTypeArtifact>(artifacts, Constants.UdiEntityType.MediaType, new Guid("cc07b313-0843-4aa8-bbda-871c8da728c8"), "Image", database);
        }

        private void CheckAndUpdateDefaultDataTypes(List<IArtifact> artifacts, IUmbracoDatabase database)
        {
            // Default data type Ids
            var builtinDefaultDataTypes = new List<Guid>
            {
                new Guid("f0bc4bfb-b499-40d6-ba86-058885a5178c"),
                new Guid("84c6b441-31df-4ffe-b67e-67d5bc3ae65a"),
                new Guid("c6bac0dd-4ab9-45b1-8e30-e4b619ee5da3"),
                new Guid("0cc0eba1-9960-42c9-bf9b-60e150b429ae"),
                new Guid("ca90c950-0aff-4e72-b976-a30b1ac57dad"),
                new Guid("2e6d3631-066e-44b8-aec4-96f09099b2b5"),
                new Guid("92897bc6-a5f3-4ffe-ae27-f2e7e33dda49"),
                new Guid("fbaf13a8-4036-41f2-93a3-974f678c312a"),
                new Guid("0b6a45e7-44ba-430d-9da5-4e46060b9e03"),
                new Guid("5046194e-4237-453c-a547-15db3a07c4e1"),
                new Guid("bb5f57c9-ce2b-4bb9-b697-4caca783a805"),
                new Guid("f38f0ac7-1d27-439c-9f3f-089cd8825a53"),
                new Guid("0225af17-b302-49cb-9176-b9f35cab9c17"),
                new Guid("e4d66c0f-b935-4200-81f0-025f7256b89a"),
                new Guid("C0808DD3-8133-4E4B-8CE8-E2BEA84A96A4"),
                new Guid("3A0156C4-3B8C-4803-BDC1-6871FAA83FFF"),
                new Guid("AA2C52A0-CE87-4E65-A47C-7DF09358585D"),
                new Guid("b6b73142-b9c1-4bf8-a16d-e1c23320b549"),
                new Guid("1df9f033-e6d4-451f-b8d2-e0cbc50a836f"),
                new Guid("FD1E0DA5-5606-4862-B679-5D0CF3A52A59"),
                new Guid("1EA2E01F-EBD8-4CE1-8D71-6B1149E63548"),
                new Guid("135D60E0-64D9-49ED-AB08-893C9BA44AE5"),
                new Guid("9DBBCBBB-2327-434A-B355-AF1B84E5010A"),
                new Guid("B4E3535A-1753-47E2-8568-602CF8CFEE6F")
            };

            // The query reads node id, editor alias, unique id and name for every data type, by
            // joining the data type table to umbracoNode on NodeId.
            var sql = database.SqlContext.Sql()
                .Select<DataTypeDto>(
                    x => x.NodeId,
                    x => x.EditorAlias)
                .AndSelect<NodeDto>(
                    x => x.UniqueId,
                    x => x.Text)
                .From<DataTypeDto>()
                .InnerJoin<NodeDto>().On<DataTypeDto, NodeDto>((dataType, node) => dataType.NodeId == node.NodeId);

            // directly query from the database, because this needs to be handled before the service caches are setup and filled.
            var dataTypes = database.Fetch<SimpleDataTypeDto>(sql);

            // Data type artifacts are matched to database rows by name only. When several rows
            // share a name, the first one fetched is used. Artifacts with no row of the same name
            // are skipped.
            var dataTypesFromFile = artifacts.Where(x => x.Udi.EntityType == Constants.UdiEntityType.DataType).ToList();
            foreach (var dataTypeFromFile in dataTypesFromFile)
            {
                var dataType = dataTypes.FirstOrDefault(x => x.Text == dataTypeFromFile.Name);
                if (dataType == null)
                    continue;

                var dt = (DataTypeArtifact) dataTypeFromFile;
                // If the name and editor alias both match, the row is treated as the same data
                // type. Only its unique id is changed, and only when that id is in the built-in
                // list. This way user-created types with a colliding name keep their ids.
                if (dt.EditorAlias == dataType.PropertyEditorAlias)
                {
                    // check if this is a default data type that has a new unique Id
                    if (builtinDefaultDataTypes.Contains(dataType.UniqueId))
                    {
                        // The row is re-keyed by NodeId, so exactly one row should be affected.
                        // Any other count is logged as a warning rather than thrown, and the loop
                        // carries on with the next artifact.
                        var updateRowsSql = database.SqlContext.Sql()
                            .Update<NodeDto>(u =>
                                u.Set(x => x.UniqueId, dt.Key))
                            .Where<NodeDto>(x =>
                                x.NodeId == dataType.NodeId);

                        if (database.Execute(updateRowsSql) == 1)
                        {
                            _logger.Info<DatabaseUtilities>("Updated umbracoNode UniqueID for {text}/{propertyEditorAlias} to {key} to solve default datatype issue.", dataType.Text, dataType.PropertyEditorAlias, dt.Key);
                        }
                        else
                        {
                            _logger.Warn<DatabaseUtilities>("Unable to update the uniqueID for the default data type {text}/{propertyEditorAlias}.", dataType.Text, dataType.PropertyEditorAlias);
                        }
                    }
                    else
                    {
                        _logger.Warn<DatabaseUtilities>("Skipping update of Unique ID for {text}/{propertyEditorAlias} as this does not look like a default datatype.", dataType.Text, dataType.PropertyEditorAlias);
                    }
                }
                else
                {
                    // We have a data type with the same name but different editorAlias.
                    // This could be a default datatype now with a different (new) GUID, check the guid otherwise.
                    // This can happen because in upgrades sometimes we create default data types with new fixed guid ids
                    // but dev datatypes might already exist that have the same name but don't have the same id.

                    var newName = dataType.Text = dataType.Text + " (new)";
                    // So we just need to change the existing one to have a different name.
                    // Because the default one will yet be created later on.
                    var updateRowsSql = database.SqlContext.Sql()
                        .Update<NodeDto>(u =>
                            u.Set(x => x.Text, newName))
                        .Where<NodeDto>(x =>
                            x.NodeId == dataType.NodeId);

                    if (database.Execute(updateRowsSql) == 1)
                    {
                        _logger.Info<DatabaseUtilities>("Updated umbracoNode Text for {text}/{propertyEditorAlias} to Name {newName}/{propertyEditorAlias}, as the datatype with this name existed in the uda files {name}/{editorAlias}", dataType.Text, dataType.PropertyEditorAlias, newName, dataType.PropertyEditorAlias, dt.Name, dt.EditorAlias);
                    }
                    else
                    {
                        _logger.Warn<DatabaseUtilities>("Unable to update the Name for the default data type {text}/{propertyEditorAlias}, the artifact files contains the same datatype but with a different PropertyEditorAlias {name}/{editorAlias}", dataType.Text, dataType.PropertyEditorAlias, dt.Name, dt.EditorAlias);
                    }
                }
            }
        }

        private void CheckAndUpdateDefaultContentType<T>(List<IArtifact> artifacts, string deployEntityType, Guid defaultId, string defaultAlias, IUmbracoDatabase database)
            where T : ContentTypeArtifactBase
        {
            // The cast assumes every artifact of this entity type derives from
            // ContentTypeArtifactBase. An artifact that does not would throw InvalidCastException
            // while being enumerated.
            IEnumerable<ContentTypeArtifactBase> contentTypesFromFile = artifacts.Where(x => x.Udi.EntityType == deployEntityType).Cast<ContentTypeArtifactBase>();

            // find a content type in db with the same type (alias) + but different uniqueId than default:
            var foundFileContentType = contentTypesFromFile.FirstOrDefault(x => x.Alias == defaultAlias && x.Udi.Guid != defaultId);
            if (foundFileContentType != null)
            {
                // found the matching type in the deploy files. Yay. Lets update the umbracoNode UniqueID for the content type.
                _logger.Info<DatabaseUtilities>("Found type with different uniqueId than default, changing it in the db, Alias: {alias}, Id: {udi}, defaultId: {defaultId}", foundFileContentType.Alias, foundFileContentType.Udi, defaultId);
                // The row is located by the default guid, not by alias. If no row holds that id,
                // for example because it was already re-keyed, zero rows are updated and a warning
                // is logged.
                var updateRowsSql = database.SqlContext.Sql()
                    .Update<NodeDto>(u =>
                        u.Set(x => x.UniqueId, foundFileContentType.Udi.Guid))
                    .Where<NodeDto>(x =>
                        x.UniqueId == defaultId);

                if (database.Execute(updateRowsSql) == 1)
                {
                    _logger.Info<DatabaseUtilities>("Updated umbracoNode UniqueId for {defaultAlias}{defaultId} to UniqueId {guid}", defaultAlias, defaultId, foundFileContentType.Udi.Guid);
                }
                else
                {
                    _logger.Warn<DatabaseUtilities>("Unable to update the UniqueId for the default data type {defaultAlias} with uniqueId {defaultId}, the artifact files contains the same datatype but with a different uniqueId {guid}", defaultAlias, defaultId, foundFileContentType.Udi.Guid);
                }
            }
        }

        /// <summary>
        /// Ensures that the LocalDb database exists and is initialized.
        /// </summary>
        /// <returns>True if the database was initialized.</returns>
        public bool EnsureLocalDbDatabase()
        {
            // must create the db before the schema
            if (_csu.HasLocalDbDatabase())
                return false;

            CreateLocalDbDatabase();
            _logger.Info<DatabaseUtilities>("Created the LocalDb physical database.");

            using (var database = _databaseFactory.CreateDatabase())
            {
                InitializeDatabase(database);
                PrepareDatabaseForDeploy(database);
            }

            _logger.Info<DatabaseUtilities>("Initialized the LocalDb database schema.");
            return true;
        }

        private void CreateLocalDbDatabase()
        {
            // the whole thing is messy because it works with whatever index we create the DB...
            var databaseName = _csu.GetLocalDbDatabaseName().TrimEnd(".mdf");
            var databasePath = _csu.GetLocalDbDatabasePath();

            // Only the instance named "Umbraco" is used. If it cannot be obtained, creation stops
            // with an exception before any file is written.
            var instance = _csu.LocalDb.GetInstance("Umbraco");
            if (instance == null)
                throw new Exception("Failed to get LocalDb instance \"Umbraco\".");
            // The database is first created under a random 32-character hex name. It is then
            // detached and its files are copied to the target name. This avoids a clash with any
            // database already registered in the instance under the target name.
            var name = Guid.NewGuid().ToString("N");
            instance.CreateDatabase(name, databasePath);
            instance.DetachDatabase(name);
            _csu.LocalDb.CopyDatabaseFiles(name, databasePath, databaseName);
        }

        /// <summary>
        /// Ensures that the SqlAzure database exists and is initialized.
        /// </summary>
        /// <returns>True if the database was initialized.</returns>
        public bool EnsureSqlAzureDatabase()
        {
            // No existence check is made here. It relies on schema initialization doing nothing
            // when the schema is already present. However, the content type, data type and user
            // preparation still runs on every call, and this method always returns true.
            using (var database = _databaseFactory.CreateDatabase())
            {
                InitializeDatabase(database);
                PrepareDatabaseForDeploy(database);
            }
            return true; // task complete
        }

        /// <summary>
        /// Ensures that the SqlCe database exists and is initialized.
        /// </summary>
        /// <returns>True if the database was initialized.</returns>
        public bool EnsureSqlCeDatabase()
        {
            // must create the db before the schema
            if (_csu.HasSqlCeDatabase())
                return false;

            CreateSqlCeDatabase();
            _logger.Info<DatabaseUtilities>("Created the SqlCe physical database.");

            using (var database = _databaseFactory.CreateDatabase())
            {
                InitializeDatabase(database);
                PrepareDatabaseForDeploy(database);
            }

            _logger.Info<DatabaseUtilities>("Initialized the SqlCe database schema.");
            return true;
        }

        private void CreateSqlCeDatabase()
        {
            // SqlCeEngine.CreateDatabase creates the file from the connection string. It throws if
            // the file already exists, which is why HasSqlCeDatabase is checked first.
            using (var engine = new SqlCeEngine(_databaseFactory.ConnectionString))
            {
                engine.CreateDatabase();
            }
        }

        /// <summary>
        /// Ensures that the SqlServer database exists and is initialized.
        /// </summary>
        /// <returns>True if the database was initialized.</returns>
        public bool EnsureSqlServerDatabase()
        {
            using (var database = _databaseFactory.CreateDatabase())
            {
                // The presence of the umbracoNode table is taken to mean the site is installed. In
                // that case the data already there is left unchanged and false is returned.
                var dbExists = database.ExecuteScalar<int>(@"SELECT COUNT(name) FROM SYS.TABLES WHERE name='umbracoNode'") > 0;
                if (dbExists)
                    return false; // nothing to do, it's already installed

                InitializeDatabase(database);
                PrepareDatabaseForDeploy(database);
            }
            _logger.Info<DatabaseUtilities>("Initialized the SqlServer database schema.");
            return true; // task complete
        }
    }
}
