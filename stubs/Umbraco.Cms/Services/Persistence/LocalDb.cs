// Stand-in for the host CMS: SQL Server LocalDb, the local database server of development machines.
// It is not to be had on this machine, so the stand-in reports it unavailable and holds no instances.
using System;

namespace Umbraco.Core.Persistence
{
    /// <summary>
    /// Manages the instances and databases of SQL Server LocalDb; on this machine LocalDb is not installed.
    /// </summary>
    public class LocalDb
    {
        /// <summary>
        /// Whether LocalDb is installed: never on this machine.
        /// </summary>
        public bool IsAvailable => false;

        public bool InstanceExists(string instanceName) => false;

        /// <summary>
        /// Creates an instance; fails (false) since LocalDb is not installed.
        /// </summary>
        public bool CreateInstance(string instanceName) => false;

        /// <summary>
        /// Gets an instance, or null when it does not exist (always, on this machine).
        /// </summary>
        public Instance GetInstance(string instanceName) => null;

        public void CopyDatabaseFiles(string databaseName, string filesPath, string targetDatabaseName)
            => throw new NotSupportedException("SQL Server LocalDb is not available on this machine.");

        /// <summary>
        /// An instance of LocalDb.
        /// </summary>
        public class Instance
        {
            public bool CreateDatabase(string databaseName, string filesPath)
                => throw new NotSupportedException("SQL Server LocalDb is not available on this machine.");

            public bool DetachDatabase(string databaseName)
                => throw new NotSupportedException("SQL Server LocalDb is not available on this machine.");
        }
    }
}
