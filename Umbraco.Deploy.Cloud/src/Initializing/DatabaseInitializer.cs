/*
 * Makes sure the configured database exists at startup and writes a disk marker when it has been
 * set up, choosing an Azure SQL path or a local path. The Azure path acts only when
 * MarkerFileHelper reports a marker, and then asks DatabaseUtilities to set up the schema. The
 * local path reads the provider from the writable connection settings and picks SqlCe, LocalDb
 * (detected from the connection string) or SQL Server. Any other provider throws
 * NotSupportedException. A "deploy-on-start" marker is written when the chosen DatabaseUtilities
 * method returns true.
 */
using System;
using System.Security.Principal;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;
using Umbraco.Deploy.Disk;

namespace Umbraco.Deploy.Cloud.Initializing
{
    public class DatabaseInitializer
    {
        private readonly IUmbracoDatabaseFactory _databaseFactory;
        private readonly ILogger _logger;
        private readonly bool _isAzureSql;
        public DatabaseInitializer(IUmbracoDatabaseFactory databaseFactory, ILogger logger, bool isAzureSql)
        {
            _databaseFactory = databaseFactory;
            _logger = logger;
            _isAzureSql = isAzureSql;
        }

        public void EnsureDatabase()
        {
            _logger.Info<DatabaseInitializer>("IsAzureSql: " + (_isAzureSql ? "true" : "false") + ".");
            if (_isAzureSql)
            {
                EnsureSqlAzureDatabase();
                return;
            }

            EnsureLocalDatabase();
        }

        private void EnsureSqlAzureDatabase()
        {
            _logger.Info<DatabaseInitializer>("Configured with Azure database.");

            string source;
            // Schema setup runs only when this call returns true; otherwise the method only logs.
            if (MarkerFileHelper.DeleteSqlAzureMarkerIfExists(out source) == false)
                return;

            var csu = new ConnectionStringUtilities(AppDomain.CurrentDomain.BaseDirectory, _logger);
            var db = new DatabaseUtilities(csu, _databaseFactory, _logger);

            if (db.EnsureSqlAzureDatabase())
            {
                _logger.Info<DatabaseInitializer>("Initialized the Azure database schema.");
                // The marker is written only after DatabaseUtilities reports success.
                DiskService.WriteMarker("deploy-azure-initialize");
            }
        }

        private void EnsureLocalDatabase()
        {
            var csu = new ConnectionStringUtilities(AppDomain.CurrentDomain.BaseDirectory, _logger);
            var db = new DatabaseUtilities(csu, _databaseFactory, _logger);
            // The provider is read from the same ConfigurationManager entry that
            // ConnectionStringInitializer can change in memory.
            var settings = csu.GetWritableSettings();
            bool ensured;
            switch (settings.ProviderName)
            {
                case Constants.DatabaseProviders.SqlCe:
                    _logger.Info<DatabaseInitializer>("Configured with SqlCe database.");
                    ensured = db.EnsureSqlCeDatabase();
                    break;

                case Constants.DatabaseProviders.SqlServer:
                    // LocalDb is told apart from full SQL Server only by the case-sensitive
                    // "(localdb)" text, which GetLocalDbConnectionString produces.
                    bool isLocalDb = settings.ConnectionString.Contains("(localdb)");
                    _logger.Info<DatabaseInitializer>("Configured with " + (isLocalDb ? "LocalDb" : "SqlServer") + " database.");
                    ensured = isLocalDb ? db.EnsureLocalDbDatabase() : db.EnsureSqlServerDatabase();
                    break;
                default:
                    throw new NotSupportedException("Database provider " + settings.ProviderName + " is not supported.");
                    
            }
          
            // The marker is written only when the chosen ensure method returned true; otherwise
            // nothing is written.
            if (ensured)
            {
                // mark local site as due for initialization
                DiskService.WriteMarker("deploy-on-start");
            }
        }
    }
}
