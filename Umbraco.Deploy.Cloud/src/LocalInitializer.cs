/*
 * Prepares a site before the application starts, locally or on the cloud. It logs AppDomain unload
 * and process exit, stops ASP.NET file-change monitoring when App_Code is absent, and creates
 * App_Plugins and App_Code. It then picks a database and makes sure it exists. Run is the only
 * entry point; DatabaseHelper does the checks, rewrites the connection string and creates
 * databases. Outside SQL Azure, the provider on the umbracoDbDSN connection string chooses between
 * SqlCe, LocalDb and SQL Server. On the cloud, a SQL Azure marker file can trigger schema
 * creation, and each newly prepared database gets a disk marker.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Disk;
using System.Web.Hosting;
using Umbraco.Deploy.Cloud.Config;
using Umbraco.Core;

namespace Umbraco.Deploy.Cloud
{
    /// <summary>
    /// Used for configuring the site when running locally with Umbraco Cloud
    /// </summary>
    public sealed class LocalInitializer
    {
        public static void Run()
        {
            var logger = Logger.CreateWithDefaultLog4NetConfiguration();
            // The shutdown reason is passed as a lambda, so it is read when the event fires, not
            // when the handler is registered.
            AppDomain.CurrentDomain.DomainUnload += (sender, args) =>
                logger.Info<LocalInitializer>("AppDomain is about to unload :: Reason {0}", () => HostingEnvironment.ShutdownReason);
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
                logger.Info<LocalInitializer>("AppDomain is about to exit process :: Reason {0}", () => HostingEnvironment.ShutdownReason);

            var rootPath = AppDomain.CurrentDomain.BaseDirectory;

            // Passed by ref so that DisableShutDown returns early when it has already run and sets
            // the flag once it has stopped monitoring.
            var shutdownDisabled = false;
            //if we don't have App_Code, we disable shutdown on file changes
            if (Directory.Exists(Path.Combine(rootPath, "App_Code")) == false)
            {
                // The App_Code check runs before CreateFolderIfNotExists adds that folder, so
                // monitoring is already stopped when the folder and any database files are created
                // in this same run.
                DisableShutDown(logger, ref shutdownDisabled);
            }

            CreateFolderIfNotExists(rootPath, "App_Plugins");
            CreateFolderIfNotExists(rootPath, "App_Code");

            logger.Info<LocalInitializer>("Run :: initializing");

            var helper = new DatabaseHelper(logger, rootPath);
            try
            {
                // This version is handed to every Ensure call below.
                var version = ConfigurationExtensions.GetVersionFromConfig();

                var isRemote = CloudInfos.IsRunningOnCloud;
                var usingSqlAzure = CloudInfos.IsSqlAzure;

                logger.Info<LocalInitializer>(string.Format("Run :: Is {0}running remote, Is {1}using Sql Azure.", (isRemote? String.Empty : "not "), usingSqlAzure ? String.Empty : "not "));
                logger.Debug<LocalInitializer>(() => string.Format("Run :: Umbraco Version {0}", version));

                // A missing entry only ends the run when not on SQL Azure; the Azure marker step
                // further down never reads it.
                var connectionStringSettings = ConfigurationManager.ConnectionStrings["umbracoDbDSN"];
                if (!usingSqlAzure)
                {
                    if (connectionStringSettings == null)
                    {
                        logger.Info<LocalInitializer>("Run :: Exiting, no connection string found with name: umbracoDbDSN");
                        return;
                    }

                    var installLocalDbName = "Umbraco";
                    // LocalDb counts as available only if the helper finds LocalDb and can also
                    // ensure an instance named "Umbraco", the name reused for the database below.
                    var hasLocalDb = helper.LocalDbIsAvailable() && helper.CanEnsureLocalDbInstance(installLocalDbName);
                    var installSqlCe = false;
                    var installLocalDb = false;
                    // Set when the appSetting equals "true" ignoring case; it only steers the
                    // choice away from LocalDb.
                    var forceSqlCe = ConfigurationManager.AppSettings["Umbraco.Deploy.LocalUseSqlCe"].InvariantEquals("true");

                    // A blank provider is treated as SqlCe with an empty connection string, so it
                    // takes the SqlCe branch and its generated connection string always differs
                    // and gets written.
                    if (string.IsNullOrWhiteSpace(connectionStringSettings.ProviderName))
                    {
                        connectionStringSettings.ProviderName = "System.Data.SqlServerCe.4.0";
                        connectionStringSettings.ConnectionString = string.Empty;
                    }

                    // Choice order: an existing SqlCe file wins; otherwise LocalDb if available
                    // and not forced; otherwise SqlCe. For example, no SqlCe file, LocalDb
                    // available and the setting "true" gives SqlCe.
                    if (connectionStringSettings.ProviderName == "System.Data.SqlServerCe.4.0")
                    {
                        if (helper.HasSqlCeDatabase(rootPath))
                        {
                            logger.Info<LocalInitializer>("Run :: A SqlCe database exists, using SqlCe.");
                            var connectionString = helper.SqlCeConnectionString(rootPath);
                            if (connectionStringSettings.ConnectionString != connectionString)
                            {
                                logger.Info<LocalInitializer>("Run :: Overriding web.config with a SqlCe connection string.");
                                helper.SetConnectionStringData(connectionStringSettings, connectionString, "System.Data.SqlServerCe.4.0");
                            }
                        }
                        else if (hasLocalDb && !forceSqlCe)
                        {
                            logger.Info<LocalInitializer>("Run :: LocalDb is available, using LocalDb.");
                            installLocalDb = true;
                        }
                        else
                        {
                            logger.Info<LocalInitializer>(
                                forceSqlCe
                                    ? "Run :: using SqlCe (appSetting)."
                                    : "Run :: LocalDb is not available, using SqlCe.");
                            installSqlCe = true;
                        }
                    }
                    else if (connectionStringSettings.ProviderName == "System.Data.SqlClient")
                    {
                        logger.Info<LocalInitializer>("Run :: web.config configured with a SqlServer/LocalDb database.");

                        // With SqlClient the connection string is left as configured; the marker
                        // is written only when the helper reports it initialized the database.
                        if (helper.EnsureSqlServerDatabase(connectionStringSettings.ConnectionString, version))
                        {
                            logger.Info<LocalInitializer>("Run :: Initializing SqlServer/LocalDb database");
                            DiskService.WriteMarker("deploy-local-initialize", null);
                        }
                    }

                    // At most one of installSqlCe and installLocalDb is set, and only in the SqlCe
                    // branch, so at most one of these two blocks runs.
                    if (installSqlCe)
                    {
                        var connectionString = helper.SqlCeConnectionString(rootPath);
                        // The configuration is rewritten only when the string differs, which
                        // avoids needless writes when it already matches.
                        if (connectionStringSettings.ConnectionString != connectionString)
                        {
                            logger.Info<LocalInitializer>("Run :: Overriding web.config with a SqlCe connection string.");
                            helper.SetConnectionStringData(connectionStringSettings, connectionString, "System.Data.SqlServerCe.4.0");
                        }

                        if (helper.EnsureSqlCeDatabase(connectionString, "System.Data.SqlServerCe.4.0", rootPath, version))
                        {
                            logger.Info<LocalInitializer>("Run :: Creating SqlCe database");
                            DiskService.WriteMarker("deploy-local-initialize", null);
                        }
                    }

                    if (installLocalDb)
                    {
                        // The LocalDb connection string is built from the site root and the
                        // instance name, and the provider switches to SqlClient.
                        var connectionString = helper.LocalDbConnectionString(rootPath, installLocalDbName);
                        if (connectionStringSettings.ConnectionString != connectionString)
                        {
                            logger.Info<LocalInitializer>("Run :: Overriding web.config with a LocalDb connection string");
                            helper.SetConnectionStringData(connectionStringSettings, connectionString, "System.Data.SqlClient");
                        }

                        if (helper.EnsureLocalDbDatabase(connectionString, "System.Data.SqlClient", installLocalDbName, rootPath, version))
                        {
                            logger.Info<LocalInitializer>("Run :: Creating LocalDb database");
                            DiskService.WriteMarker("deploy-local-initialize", null);
                        }
                    }
                }

                string tempDatabasePathString;
                // Runs only when remote; the call removes the marker and returns the temp database
                // path, so schema creation is attempted once per marker.
                if (isRemote && MarkerFileHelper.DeleteSqlAzureMarkerIfExists(out tempDatabasePathString))
                {
                    logger.Info<LocalInitializer>("Run :: Creating Sql Azure database");

                    // A marker with an empty path creates no schema and only logs.
                    if (!string.IsNullOrEmpty(tempDatabasePathString))
                    {
                        if (helper.EnsureSqlAzureDatabase(rootPath, tempDatabasePathString, version))
                        {
                            logger.Info<LocalInitializer>("Run :: Created schema for Sql Azure database");
                            DiskService.WriteMarker("deploy-azure-initialize", null);
                        }
                    }
                    else
                    {
                        logger.Info<LocalInitializer>("Run :: No database schema created. ConnectionString was empty!");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error<LocalInitializer>("Run :: An exception was thrown during PreApplication start", ex);
                // Rethrown after logging so that a failed initialization still stops application
                // start.
                throw;
            }
        }

        private static void DisableShutDown(ILogger logger, ref bool shutdownDisabled)
        {
            // Guard against stopping the monitor twice in one run.
            if(shutdownDisabled)
                return;

            logger.Info<LocalInitializer>("Run :: Preventing shutdown, either App_Code or a connection string is required to be created");

            //see http://stackoverflow.com/questions/2774194/in-an-asp-net-application-how-do-i-stop-it-doing-an-appdomain-shutdown-when-i-al

            //get this magical objecto
            var fileMon = typeof(HttpRuntime).GetProperty("FileChangesMonitor", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public).GetValue(null);

            //call private method
            fileMon.GetType().GetMethod("Stop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(fileMon, new object[] { });

            // Marks the monitor as stopped for the caller through the ref parameter.
            shutdownDisabled = true;
        }

        /// <summary>
        /// Creates the folder under rootPath only when it is missing.
        /// </summary>
        private static void CreateFolderIfNotExists(string rootPath, string folderName)
        {
            var folderPath = Path.Combine(rootPath, folderName);
            if (Directory.Exists(folderPath) == false)
                Directory.CreateDirectory(folderPath);
        }
    }
}
