/*
 * Chooses the local database connection string at startup. EnsureConnectionString only logs when
 * running on Azure SQL. Otherwise it gets the writable Umbraco connection-string settings from
 * ConnectionStringUtilities. An unset provider is treated as SqlCe, and SqlCe is then resolved in
 * this order: an existing SqlCe file, then LocalDb if usable and not overridden by an app setting,
 * else SqlCe. A SqlServer provider is left as configured, and any other provider is left
 * unchanged.
 */
using System;
using System.Configuration;
using System.Security.Principal;
using Umbraco.Core;
using Umbraco.Core.Logging;

namespace Umbraco.Deploy.Cloud.Initializing
{
    public class ConnectionStringInitializer
    {
        private readonly ILogger _logger;
        private readonly bool _isAzureSql;
        public ConnectionStringInitializer(ILogger logger, bool isAzureSql)
        {
            _logger = logger;
            _isAzureSql = isAzureSql;
        }

        public void EnsureConnectionString()
        {
            _logger.Info<ConnectionStringInitializer>("IsAzureSql: " + (_isAzureSql ? "true" : "false") + ".");
            // On Azure SQL the configured connection string is left untouched.
            if (_isAzureSql)
                return;

            var csu = new ConnectionStringUtilities(AppDomain.CurrentDomain.BaseDirectory, _logger);
            EnsureLocalConnectionString(csu);
        }

        private void EnsureLocalConnectionString(ConnectionStringUtilities csu)
        {
            var settings = csu.GetWritableSettings();

            // With no provider, the settings fall through to the SqlCe case below, which then
            // replaces the empty connection string with a real one.
            if (settings.ProviderName.IsNullOrWhiteSpace())
            {
                _logger.Info<ConnectionStringInitializer>("Local database: not configured.");

                settings.ProviderName = Constants.DatabaseProviders.SqlCe;
                settings.ConnectionString = string.Empty;
            }

            switch (settings.ProviderName)
            {
                case Constants.DatabaseProviders.SqlCe:
                    _logger.Info<ConnectionStringInitializer>("Local database: configured with SqlCe.");
                    InitializeSqlCeOrLocalDbConnectionString(csu, settings);
                    break;
                // SqlServer settings, including LocalDb ones, are kept exactly as configured.
                case Constants.DatabaseProviders.SqlServer:
                    _logger.Info<ConnectionStringInitializer>("Local database: configured with SqlServer/LocalDb.");
                    break;
                // default: unrecognized provider: bail
            }
        }

        /// <summary>
        /// Reached only for SqlCe. It writes provider and connection string into the settings
        /// object returned by GetWritableSettings.
        /// </summary>
        private void InitializeSqlCeOrLocalDbConnectionString(ConnectionStringUtilities csu, ConnectionStringSettings settings)
        {
            // when configured with SqlCe, if we're asked to prefer local db,
            // check for an existing.sdf, and else, try to configure with LocalDB

            bool forceSqlCe = ConfigurationManager.AppSettings["Umbraco.Deploy.LocalUseSqlCe"].InvariantEquals("true");

            // An existing .sdf file wins over LocalDb and over the app setting, so a site keeps
            // its SqlCe data.
            if (csu.HasSqlCeDatabase())
            {
                _logger.Info<ConnectionStringInitializer>("Local database: a SqlCe database exists, using SqlCe.");

                _logger.Info<ConnectionStringInitializer>("Overriding settings with a SqlCe connection string.");

                settings.ProviderName = Constants.DatabaseProviders.SqlCe;
                settings.ConnectionString = csu.GetSqlCeConnectionString();
                return;
            }

            // The Windows identity is used only in the log message.
            var identity = WindowsIdentity.GetCurrent();
            _logger.Info<ConnectionStringInitializer>("Local database: detecting LocalDb for user " + identity.Name + ".");

            // The && checks run in order, so EnsureLocalDbInstance may create the instance even
            // when forceSqlCe is true. For example, if LocalDb is available, the instance is
            // created and forceSqlCe is true, the else branch is taken and SqlCe is used.
            if (csu.IsLocalDbAvailable() && csu.EnsureLocalDbInstance() && forceSqlCe == false)
            {

                _logger.Info<ConnectionStringInitializer>("Local database: configured with SqlCe, but LocalDb is available, using LocalDb.");

                _logger.Info<ConnectionStringInitializer>("Overriding settings with a LocalDb connection string.");

                settings.ProviderName = Constants.DatabaseProviders.SqlServer;
                settings.ConnectionString = csu.GetLocalDbConnectionString();
            }
            else
            {
                _logger.Info<ConnectionStringInitializer>(forceSqlCe
                    ? "Local database: configured with SqlCe, and LocalDb is available, but SqlCe is forced by appSetting, using SqlCe."
                    : "Local database: configured with SqlCe, and LocalDb is not available, using SqlCe.");

                _logger.Info<ConnectionStringInitializer>("Overriding settings with a SqlCe connection string.");

                settings.ProviderName = Constants.DatabaseProviders.SqlCe;
                settings.ConnectionString = csu.GetSqlCeConnectionString();
            }
        }
    }
}
