/*
 * Builds and inspects local database connection strings for the Umbraco connection entry.
 * GetWritableSettings unlocks the read-only ConfigurationManager objects by reflection, so callers
 * can change provider and connection string at runtime. The LocalDb members create the "Umbraco"
 * instance on demand. The database file names under App_Data are prefixed by a branch name when
 * the "uaas.branch" app setting is "enabled". Each file name is computed once and cached in the
 * instance.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;

namespace Umbraco.Deploy.Cloud.Initializing
{
    internal class ConnectionStringUtilities
    {
        private readonly ILogger _logger;
        public const string LocalDbInstanceName = "Umbraco";
        /// <summary>
        /// {0} is the instance name and {1} the file name, giving for example
        /// "Server=(localdb)\Umbraco;Integrated
        /// Security=True;AttachDbFileName=|DataDirectory|\Umbraco.mdf;".
        /// </summary>
        private const string LocalDbConnectionStringFormat = @"Server=(localdb)\{0};Integrated Security=True;AttachDbFileName=|DataDirectory|\{1};";
        private const string LocalDbDefaultDatabaseName = "Umbraco.mdf";
        /// <summary>
        /// Cached by GetLocalDbDatabaseName; a null or whitespace value triggers recomputation.
        /// </summary>
        private string _localDbDatabaseName;
        private LocalDb _localDb; 
        /// <summary>
        /// {0} is the file name, for example "Data Source=|DataDirectory|\Umbraco.sdf;Flush
        /// Interval=1;".
        /// </summary>
        private const string SqlCeConnectionStringFormat = @"Data Source=|DataDirectory|\{0};Flush Interval=1;";
        private const string SqlCeDefaultDatabaseName = "Umbraco.sdf";
        /// <summary>
        /// Cached by GetSqlCeDatabaseName, in the same way as _localDbDatabaseName.
        /// </summary>
        private string _sqlCeDatabaseName;

        public ConnectionStringUtilities(string baseDirectory, ILogger logger)
        {
            BaseDirectory = baseDirectory;
            _logger = logger;
        }
        public string BaseDirectory { get; }

        /// <summary>
        /// Replaces each invalid file-name character with '-' and lowercases the result; for
        /// example "Feature:X" becomes "feature-x" on Windows.
        /// </summary>
        private static string NormalizeName(string name)
        {
            return Path.GetInvalidFileNameChars().Aggregate(name, (current, c) => current.Replace(c, '-')).ToLowerInvariant();
        }

        /// <summary>
        /// Returns the Umbraco connection entry, adding an empty one when it is missing. The
        /// collection is unlocked before Add and the element before it is returned, because setters
        /// on a read-only configuration object throw.
        /// </summary>
        public ConnectionStringSettings GetWritableSettings()
        {
            ConnectionStringSettingsCollection settingsCollection = ConfigurationManager.ConnectionStrings;
            var settings = settingsCollection[Constants.System.UmbracoConnectionName];

            if (settings == null)
            {
                settings = new ConnectionStringSettings(Constants.System.UmbracoConnectionName, "", "");
                EnableWrite(settingsCollection);
                settingsCollection.Add(settings);
            }

            EnableWrite(settings);

            return settings;
        }

        private static void EnableWrite(ConnectionStringSettings settings)
        {
            // Reads the private read-only flag by name, trying the .NET Framework field first; it
            // throws when neither name is found.
            var bReadOnly = typeof(ConfigurationElement).GetField("_bReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? typeof(ConfigurationElement).GetField("readOnly", BindingFlags.Instance | BindingFlags.NonPublic); // Mono's name
            if (bReadOnly == null) throw new NullReferenceException("Could not get reflected field ConfigurationElement._bReadOnly.");
            bReadOnly.SetValue(settings, false);

        }

        /// <summary>
        /// Same unlocking for the collection, needed before a new entry can be added to it.
        /// </summary>
        private static void EnableWrite(ConfigurationElementCollection collection)
        {
            var bReadOnly = typeof(ConfigurationElementCollection).GetField("bReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? typeof(ConfigurationElement).GetField("readOnly", BindingFlags.Instance | BindingFlags.NonPublic); // Mono's name
            if (bReadOnly == null) throw new NullReferenceException("Could not get reflected field ConfigurationElementCollection.bReadOnly.");

            bReadOnly.SetValue(collection, false);
        }

        #region LocalDb

        public LocalDb LocalDb
        {
            // Created lazily on first access and reused afterwards.
            get { return _localDb ?? (_localDb = new LocalDb()); }
        }

        public bool HasLocalDbDatabase()
        {
            return File.Exists(Path.Combine(BaseDirectory, "App_Data", GetLocalDbDatabaseName()));
        }

        public bool IsLocalDbAvailable()
        {
            return LocalDb.IsAvailable;
        }

        /// <summary>
        /// Creates the instance when it is missing. It returns false if creation fails or the
        /// instance still cannot be fetched, and true only when GetInstance returns it.
        /// </summary>
        public bool EnsureLocalDbInstance()
        {
            var instanceName = LocalDbInstanceName;

            if (LocalDb.InstanceExists(instanceName) == false)
            {
                if (LocalDb.CreateInstance(instanceName) == false)
                {
                    _logger.Warn<ConnectionStringUtilities>("Failed to create LocalDb instance {instanceName}, assuming LocalDb is not really available.", instanceName);
                    return false;
                }
            }

            var instance = LocalDb.GetInstance(instanceName);
            if (instance == null)
            {
                _logger.Warn<ConnectionStringUtilities>("Failed to get LocalDb instance {instanceName}, assuming LocalDb is not really available.", instanceName);
            }
            return instance != null;
        }

        public string GetLocalDbConnectionString()
        {
            return string.Format(LocalDbConnectionStringFormat, LocalDbInstanceName, GetLocalDbDatabaseName());
        }

        /// <summary>
        /// With branch mode enabled and a file "Dev" in App_Data/courier/branch, the result is
        /// "dev_Umbraco.mdf". If the folder is missing or empty, the result is
        /// "master_Umbraco.mdf". The first file returned is used, with its full name including any
        /// extension.
        /// </summary>
        public string GetLocalDbDatabaseName()
        {
            if (string.IsNullOrWhiteSpace(_localDbDatabaseName))
            {
                var key = "uaas.branch";
                if (ConfigurationManager.AppSettings[key].InvariantEquals("enabled"))
                {
                    var branchFolder = new DirectoryInfo(Path.Combine(BaseDirectory, "App_Data", "courier", "branch"));
                    var branchFile = branchFolder.Exists
                        ? branchFolder.GetFiles("*", SearchOption.TopDirectoryOnly).FirstOrDefault()
                        : null;

                    _localDbDatabaseName = branchFile == null
                        ? "master" + "_" + LocalDbDefaultDatabaseName
                        : NormalizeName(branchFile.Name) + "_" + LocalDbDefaultDatabaseName;
                }
                else
                {
                    _localDbDatabaseName = LocalDbDefaultDatabaseName;
                }
            }

            return _localDbDatabaseName;
        }

        /// <summary>
        /// Returns the App_Data folder only, without a file name.
        /// </summary>
        public string GetLocalDbDatabasePath()
        {
            return Path.Combine(BaseDirectory, "App_Data");
        }
        #endregion

        #region SqlCe

        /// <summary>
        /// Follows the same naming rule as GetLocalDbDatabaseName but with "Umbraco.sdf", for
        /// example "dev_Umbraco.sdf" or "master_Umbraco.sdf".
        /// </summary>
        public string GetSqlCeDatabaseName()
        {
            if (string.IsNullOrWhiteSpace(_sqlCeDatabaseName))
            {
                var key = "uaas.branch";
                if (ConfigurationManager.AppSettings[key].InvariantEquals("enabled"))
                {
                    var branchFolder = new DirectoryInfo(Path.Combine(BaseDirectory, "App_Data", "courier", "branch"));
                    var branchFile = branchFolder.Exists
                        ? branchFolder.GetFiles("*", SearchOption.TopDirectoryOnly).FirstOrDefault()
                        : null;

                    _sqlCeDatabaseName = branchFile == null
                        ? "master" + "_" + SqlCeDefaultDatabaseName
                        : NormalizeName(branchFile.Name) + "_" + SqlCeDefaultDatabaseName;
                }
                else
                {
                    _sqlCeDatabaseName = SqlCeDefaultDatabaseName;
                }
            }

            return _sqlCeDatabaseName;
        }

        /// <summary>
        /// In branch mode this looks for the branch-prefixed file, so a plain Umbraco.sdf is not
        /// found then.
        /// </summary>
        public bool HasSqlCeDatabase()
        {
            // SqlCe
            return File.Exists(Path.Combine(BaseDirectory, "App_Data", GetSqlCeDatabaseName()));
        }

        public string GetSqlCeConnectionString()
        {
            return string.Format(SqlCeConnectionStringFormat, GetSqlCeDatabaseName());
        }

        #endregion
    }
}
