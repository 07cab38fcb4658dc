/*
 * Provisions and seeds the Umbraco database for a site on SQL CE, LocalDb, SQL Server or SQL
 * Azure, and returns connection strings and database file names for them. Each Ensure method
 * follows the same path: it returns false if the database already exists, otherwise creates it,
 * builds the Umbraco schema through CreateDatabase, aligns the built-in content types and data
 * types with the artifact files on disk, and inserts cloud users. Database file names are worked
 * out once per instance and cached, using a branch marker file when branching is enabled in app
 * settings. The LocalDb methods need LocalDbIsAvailable to have returned true first, because only
 * that call sets the LocalDb handle.
 */
using System;
using System.Configuration;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.Migrations.Initial;
using Umbraco.Core.Persistence.SqlSyntax;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Cloud.Models;
using Umbraco.Deploy.Disk;

namespace Umbraco.Deploy.Cloud
{
    /// <summary>
    /// Builds new databases, seeds them and renames their defaults so they line up with deployed
    /// artifacts; one instance holds the cached file names and the LocalDb handle.
    /// </summary>
    internal class DatabaseHelper
    {
        private readonly ILogger _logger;

        private readonly CloudUserDatabaseHelper _cloudUserDatabaseHelper;
        /// <summary>
        /// Cached file names, filled on the first call to SqlCeDatabaseName or LocalDbDatabaseName;
        /// later calls return them whatever directory is passed.
        /// </summary>
        private string _currentSqlCeDatabaseName;
        private string _currentLocalDbDatabaseName;
        /// <summary>
        /// Set only by LocalDbIsAvailable when LocalDb reports itself available;
        /// CanEnsureLocalDbInstance and CreateLocalDbDatabase dereference it, so they fail if it is
        /// still null.
        /// </summary>
        private LocalDb _localDb;

        public const string EmptyConnectionString = "Server=;Database=;User ID=;Password=";

        /// <summary>
        /// {0} takes the file name from SqlCeDatabaseName, and the |DataDirectory| placeholder is
        /// expanded by the data provider.
        /// </summary>
        private const string SqlCeConnectionStringFormat = "Data Source=|DataDirectory|\\{0};Flush Interval=1;";

        // this is the historical name
        private const string SqlCeDefaultDatabaseName = "Umbraco.sdf";

        /// <summary>
        /// {0} is the LocalDb instance name and {1} the .mdf file name, e.g. instance "MyInstance"
        /// and "master_Umbraco.mdf" give Server=(localdb)\MyInstance;Integrated
        /// Security=True;AttachDbFileName=|DataDirectory|\master_Umbraco.mdf;
        /// </summary>
        private const string LocalDbConnectionStringFormat = ""
                                                             + "Server=(localdb)\\{0};"
                                                             + "Integrated Security=True;"
                                                             + "AttachDbFileName=|DataDirectory|\\{1};"
                                                             ;

        // this is the historical name
        private const string LocalDbDefaultDatabaseName = "Umbraco.mdf";

        private const string UpdateContentTypeUniqueIdSql = @"UPDATE [umbracoNode] SET UniqueId = @0 WHERE UniqueId = @1";

        /// <summary>
        /// Keys of the data types a fresh schema contains; CheckAndUpdateDefaultDataTypes only
        /// rewrites the key of a row whose key is in this list.
        /// </summary>
        private readonly List<Guid> _baseDataDataTypeGuids = new List<Guid>
        {
            new Guid("f0bc4bfb-b499-40d6-ba86-058885a5178c"), // Label
            new Guid("84c6b441-31df-4ffe-b67e-67d5bc3ae65a"), // Richtext
            new Guid("c6bac0dd-4ab9-45b1-8e30-e4b619ee5da3"), // Textbox multiple
            new Guid("0cc0eba1-9960-42c9-bf9b-60e150b429ae"), // Numeric
            new Guid("ca90c950-0aff-4e72-b976-a30b1ac57dad"), // Textstring
            new Guid("2e6d3631-066e-44b8-aec4-96f09099b2b5"), // Date Picker
            new Guid("92897bc6-a5f3-4ffe-ae27-f2e7e33dda49"), // Folder Browser
            new Guid("fbaf13a8-4036-41f2-93a3-974f678c312a"), // Approved Color
            new Guid("0b6a45e7-44ba-430d-9da5-4e46060b9e03"), // Checkbox
            new Guid("5046194e-4237-453c-a547-15db3a07c4e1"), // Content Picker
            new Guid("bb5f57c9-ce2b-4bb9-b697-4caca783a805"), // Upload Field
            new Guid("f38f0ac7-1d27-439c-9f3f-089cd8825a53"), // Dropdown multiple
            new Guid("0225af17-b302-49cb-9176-b9f35cab9c17"), // Radiobox
            new Guid("e4d66c0f-b935-4200-81f0-025f7256b89a"), // Media Picker
            new Guid("C0808DD3-8133-4E4B-8CE8-E2BEA84A96A4"), // Member Picker
            new Guid("3A0156C4-3B8C-4803-BDC1-6871FAA83FFF"), // String Picker
            new Guid("AA2C52A0-CE87-4E65-A47C-7DF09358585D"), // True/false
            new Guid("b6b73142-b9c1-4bf8-a16d-e1c23320b549"), // Dropdown
            new Guid("1df9f033-e6d4-451f-b8d2-e0cbc50a836f"), // Media Picker Multiple
            new Guid("FD1E0DA5-5606-4862-B679-5D0CF3A52A59"), // Slider
            new Guid("1EA2E01F-EBD8-4CE1-8D71-6B1149E63548"), // Text Area
            new Guid("135D60E0-64D9-49ED-AB08-893C9BA44AE5"), // Content Picker Multiple
            new Guid("9DBBCBBB-2327-434A-B355-AF1B84E5010A"), // Member Picker Multiple
            new Guid("B4E3535A-1753-47E2-8568-602CF8CFEE6F")  // Datetime with Time Zone
        };

        /// <summary>
        /// Both arguments are required; siteRoot is only passed on to the helper that inserts the
        /// cloud users.
        /// </summary>
        public DatabaseHelper(ILogger logger, string siteRoot)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            if (siteRoot == null) throw new ArgumentNullException("siteRoot");

            _logger = logger;
            _cloudUserDatabaseHelper = new CloudUserDatabaseHelper(_logger, siteRoot);
        }

        public string SqlCeConnectionString(string baseDirectory)
        {
            return string.Format(SqlCeConnectionStringFormat, SqlCeDatabaseName(baseDirectory));
        }

        /// <summary>
        /// With branching enabled, the name comes from the first file GetFiles returns in
        /// App_Data/courier/branch, e.g. a file "Feature/Login" gives "feature-login_Umbraco.sdf";
        /// with no folder or no file it is "master_Umbraco.sdf", and with branching off it is plain
        /// Umbraco.sdf.
        /// </summary>
        public string SqlCeDatabaseName(string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(_currentSqlCeDatabaseName))
            {
                if (ConfigurationManager.AppSettings["uaas.branch"].InvariantEquals("enabled"))

                {
                    var dir = new DirectoryInfo(Path.Combine(baseDirectory, "App_Data", "courier", "branch"));
                    // Only the top level is searched, and only the file's name is used, never its
                    // contents.
                    var file = dir.Exists ? dir.GetFiles("*", SearchOption.TopDirectoryOnly).FirstOrDefault() : null;
                    _currentSqlCeDatabaseName = file == null
                        ? "master" + "_" + SqlCeDefaultDatabaseName
                        : NormalizeName(file.Name) + "_" + SqlCeDefaultDatabaseName;
                }
                else
                {
                    _currentSqlCeDatabaseName = SqlCeDefaultDatabaseName;
                }
            }


            return _currentSqlCeDatabaseName;
        }


        public bool HasSqlCeDatabase(string rootPath)
        {
            // rootPath both locates App_Data and, on the first call, picks the cached name.
            var sdfPath = Path.Combine(rootPath, "App_Data", SqlCeDatabaseName(rootPath));
            return File.Exists(sdfPath);
        }

        public bool EnsureSqlCeDatabase(string connectionString, string providerName, string rootPath, Version version)
        {
            // An existing .sdf file means nothing is created, seeded or changed, and false is
            // returned.
            if (HasSqlCeDatabase(rootPath)) return false;

            // The empty .sdf file has to exist before the schema can be built in it.
            CreateSqlCeDatabase(connectionString);
            var syntaxProvider = new SqlCeSyntaxProvider();

            using (var db = CreateDatabase(syntaxProvider, connectionString, providerName, version))
            {
                // Defaults are aligned with the artifacts before users are inserted, all on the
                // same connection.
                CleanDefaultUmbracoData(db);
                _cloudUserDatabaseHelper.InsertUsers(db, true);
                return true;
            }
        }

        private void CreateSqlCeDatabase(string connectionString)
        {
            using (var engine = new SqlCeEngine(connectionString))
            {
                engine.CreateDatabase();
            }
        }

        /// <summary>
        /// Creates a new LocalDb probe each time and keeps it only when it is available, so a
        /// failed check leaves any earlier handle in place.
        /// </summary>
        public bool LocalDbIsAvailable()
        {
            var localDb = new LocalDb();
            if (localDb.IsAvailable == false) return false;
            _localDb = localDb;
            return true;
        }

        /// <summary>
        /// Creates the instance when it does not exist; returns false, with a warning, when
        /// creation fails or the instance still cannot be fetched.
        /// </summary>
        public bool CanEnsureLocalDbInstance(string instanceName)
        {
            if (!_localDb.InstanceExists(instanceName))
                if (!_localDb.CreateInstance(instanceName))
                {
                    _logger.Warn<DatabaseHelper>($"Failed to create LocalDb instance \"{instanceName}\", assuming LocalDb is not really available.");
                    return false;
                }
            var instance = _localDb.GetInstance(instanceName);
            if (instance == null)
                _logger.Warn<DatabaseHelper>($"Failed to get LocalDb instance \"{instanceName}\", assuming LocalDb is not really available.");
            return instance != null;
        }

        public string LocalDbConnectionString(string baseDirectory, string instanceName)
        {
            return string.Format(LocalDbConnectionStringFormat, instanceName, LocalDbDatabaseName(baseDirectory));
        }

        /// <summary>
        /// Same rules as SqlCeDatabaseName with an .mdf suffix, cached in its own field, so the two
        /// names are resolved independently.
        /// </summary>
        public string LocalDbDatabaseName(string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(_currentLocalDbDatabaseName))
            {
                if (ConfigurationManager.AppSettings["uaas.branch"].InvariantEquals("enabled"))

                {
                    var dir = new DirectoryInfo(Path.Combine(baseDirectory, "App_Data", "courier", "branch"));
                    var file = dir.Exists ? dir.GetFiles("*", SearchOption.TopDirectoryOnly).FirstOrDefault() : null;
                    _currentLocalDbDatabaseName = file == null
                        ? "master" + "_" + LocalDbDefaultDatabaseName
                        : NormalizeName(file.Name) + "_" + LocalDbDefaultDatabaseName;
                }
                else
                {
                    _currentLocalDbDatabaseName = LocalDbDefaultDatabaseName;
                }
            }

            return _currentLocalDbDatabaseName;
        }

        /// <summary>
        /// Existence is judged only by the .mdf file in App_Data, not by what the LocalDb instance
        /// has attached.
        /// </summary>
        public bool EnsureLocalDbDatabase(string connectionString, string providerName, string instanceName, string rootPath, Version version)
        {
            var dbName = LocalDbDatabaseName(rootPath);
            var filesPath = Path.Combine(rootPath, "App_Data");

            var path = Path.Combine(filesPath, dbName);
            if (File.Exists(path)) return false;

            // TrimEnd(".mdf") strips the suffix, so "master_Umbraco.mdf" becomes "master_Umbraco"
            // as the target name for the copied files.
            CreateLocalDbDatabase(instanceName, dbName.TrimEnd(".mdf"), filesPath);
            var syntaxProvider = new SqlServerSyntaxProvider();

            using (var db = CreateDatabase(syntaxProvider, connectionString, providerName, version))
            {
                CleanDefaultUmbracoData(db);
                _cloudUserDatabaseHelper.InsertUsers(db, true);

                return true;
            }
        }

        /// <summary>
        /// Throws when the instance cannot be fetched, which stops EnsureLocalDbDatabase before any
        /// schema work.
        /// </summary>
        private void CreateLocalDbDatabase(string instanceName, string name, string filesPath)
        {
            var instance = _localDb.GetInstance(instanceName);
            if (instance == null)
                throw new Exception($"Failed to get LocalDb instance \"{instanceName}\".");

            // create the database under a temporary name, detach it, then copy the files to the final name
            var id = Guid.NewGuid();
            // "N" formatting gives 32 hex digits with no dashes, a name that cannot clash with an
            // existing database.
            var tempName = id.ToString("N");
            instance.CreateDatabase(tempName, filesPath);
            instance.DetachDatabase(tempName);
            _localDb.CopyDatabaseFiles(tempName, filesPath, name, null, null, null, true, true);
        }

        /// <summary>
        /// Treats the database as already set up when an umbracoNode table exists, and then returns
        /// false without touching it.
        /// </summary>
        public bool EnsureSqlServerDatabase(string connectionString, Version version)
        {
            var syntaxProvider = new SqlServerSyntaxProvider();

            using (var existing = new UmbracoDatabase(connectionString, "System.Data.SqlClient", _logger))
            {
                // The check runs on its own connection, which is disposed before the schema
                // connection is opened.
                var x = existing.ExecuteScalar<int>("SELECT COUNT(name) FROM SYS.TABLES WHERE name='umbracoNode'");
                if (x > 0) return false;
            }

            using (var db = CreateDatabase(syntaxProvider, connectionString, "System.Data.SqlClient", version))
            {

                CleanDefaultUmbracoData(db);
                _cloudUserDatabaseHelper.InsertUsers(db, true);

                return true;
            }
        }

        /// <summary>
        /// Unlike the other Ensure methods there is no existence check: the schema build and
        /// seeding run on every call, and true is returned unless something throws.
        /// </summary>
        public bool EnsureSqlAzureDatabase(string baseDirectory, string sqlAzureConnectionString, Version version)
        {
            var syntaxProvider = new SqlServerSyntaxProvider();

            using (var db = CreateDatabase(syntaxProvider, sqlAzureConnectionString, "System.Data.SqlClient", version))
            {
                CleanDefaultUmbracoData(db);
                _cloudUserDatabaseHelper.InsertUsers(db, true);

                return true;
            }
        }

        /// <summary>
        /// Settings loaded from configuration are read-only, so the private _bReadOnly flag on
        /// ConfigurationElement is cleared through reflection before the setters run; a null
        /// providerName leaves the current provider in place.
        /// </summary>
        public void SetConnectionStringData(ConnectionStringSettings settings, string connString, string providerName)
        {
            var typeofConfigElem = typeof(ConfigurationElement);
            var lockedElem = typeofConfigElem.GetField("_bReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Throws when the framework has no field by that name, before the settings object is
            // modified.
            if (lockedElem == null)
                throw new NullReferenceException("Could not get reflected field of ConfigurationElement type.");
            
            lockedElem.SetValue(settings, false);
            settings.ConnectionString = connString;
            if (providerName != null)
            {
                settings.ProviderName = providerName;
            }
        }

        private void CleanDefaultUmbracoData(UmbracoDatabase db)
        {
            // The known-type artifacts are read from the artifact directory once and materialised,
            // because both passes below enumerate them.
            var artifacts = DiskService.ReadKnownTypeArtifacts(DiskService.GetArtifactDirectory()).ToList();

            CheckAndUpdateDefaultContenTypes(artifacts, db);
            CheckAndUpdateDefaultDataTypes(artifacts, db);
        }

        private void CheckAndUpdateDefaultContenTypes(List<IArtifact> artifacts, UmbracoDatabase db)
        {
            // Each call pairs a deploy entity type with the built-in key and alias of one default
            // type.
            CheckAndUpdateDefaultContentType<MemberTypeArtifact>(artifacts, "member-type", new Guid("d59be02f-1df9-4228-aa1e-01917d806cda"), "Member", db);

            CheckAndUpdateDefaultContentType<MediaTypeArtifact>(artifacts, "media-type", new Guid("4c52d8ab-54e6-40cd-999c-7a5f24903e4d"), "File", db);
            CheckAndUpdateDefaultContentType<MediaTypeArtifact>(artifacts, "media-type", new Guid("f38bd2d7-65d0-48e6-95dc-87ce06ec2d3d"), "Folder", db);
            CheckAndUpdateDefaultContentType<MediaTypeArtifact>(artifacts, "media-type", new Guid("cc07b313-0843-4aa8-bbda-871c8da728c8"), "Image", db);
        }

        /// <summary>
        /// Matches data type rows to data type artifacts by name; where the editor aliases differ
        /// the row is renamed, otherwise a built-in row takes the artifact's key.
        /// </summary>
        private void CheckAndUpdateDefaultDataTypes(List<IArtifact> artifacts, UmbracoDatabase db)
        {
            const string sql = "SELECT cdt.NodeId, cdt.PropertyEditorAlias, un.Text, un.uniqueID FROM cmsDataType cdt INNER JOIN umbracoNode un ON cdt.NodeId = un.Id";

            var data = db.Fetch<SimpleDataTypeDefinition>(sql);

            // Each artifact of this entity type is later cast to DataTypeArtifact, so one of
            // another class throws InvalidCastException.
            var allDataTypeArtifacts = artifacts.Where(x => x.Udi.EntityType == "data-type");

            foreach (var dataTypeFromFile in allDataTypeArtifacts.ToList())
            {
                // Matching is by display name only, and the first row with that name wins;
                // artifacts with no matching row are ignored.
                var dataTypeFromDb = data.FirstOrDefault(x => x.Text == dataTypeFromFile.Name);

                if (dataTypeFromDb == null) continue;

                var artifact = (DataTypeArtifact) dataTypeFromFile;
                // Different editors under one name: the row is renamed, e.g. "Textstring" becomes
                // "Textstring (new)", so its name no longer matches the artifact, and its key is
                // left unchanged.
                if (artifact.EditorAlias != dataTypeFromDb.PropertyEditorAlias)
                {
                    dataTypeFromDb.Text += " (new)";
                    var name = dataTypeFromDb.Text;
                    // Execute returns the affected row count, and exactly one row means success.
                    if (db.Execute(@"UPDATE [umbracoNode] SET Text = @0 WHERE Id = @1", name, dataTypeFromDb.NodeId) == 1)
                        _logger.Info<DatabaseHelper>(
                            $"Updated umbracoNode Text for {dataTypeFromDb.Text}/{dataTypeFromDb.PropertyEditorAlias} to Name {name}/{dataTypeFromDb.PropertyEditorAlias}, as the datatype with this name existed in the uda files {artifact.Name}/{artifact.EditorAlias}");
                    else
                        _logger.Warn<DatabaseHelper>(
                            $"Unable to update the Name for the default data type {dataTypeFromDb.Text}/{dataTypeFromDb.PropertyEditorAlias}, the artifact files contains the same datatype but with a different PropertyEditorAlias {artifact.Name}/{artifact.EditorAlias}");
                    continue;
                }

                // A same-named row with the same editor still keeps its key unless that key is one
                // of the built-in defaults.
                if (!_baseDataDataTypeGuids.Contains(dataTypeFromDb.UniqueID))
                {                    
                    _logger.Warn<DatabaseHelper>($"Skipping update of Unique ID for {dataTypeFromDb.Text}/{dataTypeFromDb.PropertyEditorAlias} as this does not look like a default datatype.");
                    continue;
                }

                // Giving the row the artifact's key makes the existing default and the deployed
                // artifact the same entity, e.g. a built-in "Textstring" row takes the key of the
                // Textstring artifact.
                if (db.Execute(@"UPDATE [umbracoNode] SET uniqueID = @uniqueId WHERE Id = @id", new {uniqueId = artifact.Key, id = dataTypeFromDb.NodeId}) == 1)
                    _logger.Info<DatabaseHelper>(
                        $"Updated umbracoNode UniqueID for {dataTypeFromDb.Text}/{dataTypeFromDb.PropertyEditorAlias} to {artifact.Key} to solve default datatype issue.");
                else
                    _logger.Warn<DatabaseHelper>(
                        $"Unable to update the uniqueID for the default data type {dataTypeFromDb.Text}/{dataTypeFromDb.PropertyEditorAlias}.");
            }
        }

        /// <summary>
        /// T constrains the call but the lookup below filters by deployEntityType and casts to
        /// ContentTypeArtifactBase, so an artifact of that entity type with another class throws
        /// InvalidCastException.
        /// </summary>
        private void CheckAndUpdateDefaultContentType<T>(List<IArtifact> artifacts, string deployEntityType, Guid defaultId, string defaultAlias, UmbracoDatabase db)
            where T : ContentTypeArtifactBase
        {
            // Only an artifact with the default alias but a different key needs work; when the
            // keys already agree or no artifact has that alias, nothing is changed.
            var artifact = artifacts.Where(x => x.Udi.EntityType == deployEntityType).Cast<ContentTypeArtifactBase>().FirstOrDefault(x => x.Alias == defaultAlias && x.Udi.Guid != defaultId);

            if (artifact != null)
            {
                _logger.Info<DatabaseHelper>($"Found type with different uniqueId than default, changing it in the db, Alias: {artifact.Alias}, Id: {artifact.Udi}, defaultId: {defaultId}");

                // The built-in key is swapped for the artifact's key, so the database row matches
                // the artifact on disk.
                if (db.Execute(UpdateContentTypeUniqueIdSql, artifact.Udi.Guid, defaultId) == 1)
                    _logger.Info<DatabaseHelper>($"Updated umbracoNode UniqueId for {defaultAlias}{defaultId} to UniqueId {artifact.Udi.Guid}");
                else
                    _logger.Warn<DatabaseHelper>(
                        $"Unable to update the UniqueId for the default data type {defaultAlias} with uniqueId {defaultId}, the artifact files contains the same datatype but with a different uniqueId {artifact.Udi.Guid}");
            }
        }

        /// <summary>
        /// Validates the inputs, opens an UmbracoDatabase and builds the full Umbraco schema in it;
        /// the caller owns the returned connection and disposes it.
        /// </summary>
        private UmbracoDatabase CreateDatabase(ISqlSyntaxProvider syntaxProvider, string connectionString, string providerName, Version umbracoVersion)
        {
            if (umbracoVersion == null) throw new ArgumentNullException("umbracoVersion");

            if (string.IsNullOrWhiteSpace(connectionString))
                throw new ArgumentException("Value cannot be null or whitespace.", "connectionString");

            if (string.IsNullOrWhiteSpace(providerName))
                throw new ArgumentException("Value cannot be null or whitespace.", "providerName");

            var db = new UmbracoDatabase(connectionString, providerName, _logger);

            var creation = new DatabaseSchemaCreation(db, _logger, syntaxProvider);
            creation.InitializeDatabaseSchema();

            return db;
        }

        // normalize a sql server database name
        private static string NormalizeName(string name)
        {
            // Each character invalid in a file name becomes '-', then the result is lowercased,
            // e.g. "Feature/Login" gives "feature-login".
            return Path.GetInvalidFileNameChars().Aggregate(name, (current, c) => current.Replace(c, '-')).ToLowerInvariant();
        }
    }
}
