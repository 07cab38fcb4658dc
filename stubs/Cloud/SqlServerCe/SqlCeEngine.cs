// Stand-in for SQL Server Compact (System.Data.SqlServerCe, not to be had here), the file database of local
// sites: creating a database makes the empty database file that the connection string names. The stand-in
// host opens such files with SQLite, which takes an empty file as an empty database.
using System;
using System.Data.Common;
using System.IO;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Creates the database file of a connection string.
    /// </summary>
    public class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        /// <summary>
        /// Creates the database file; throws when it exists already.
        /// </summary>
        public void CreateDatabase()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = _connectionString };
            if (!builder.TryGetValue("Data Source", out var dataSource) || string.IsNullOrWhiteSpace(dataSource as string))
            {
                throw new InvalidOperationException("The connection string names no Data Source.");
            }

            // |DataDirectory| is the application's data folder (App_Data in a site)
            var dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            var path = ((string) dataSource).Replace("|DataDirectory|", dataDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
            path = path.Replace(new string(Path.DirectorySeparatorChar, 2), Path.DirectorySeparatorChar.ToString());

            if (File.Exists(path))
            {
                throw new InvalidOperationException($"The database file {path} already exists.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Create(path).Dispose();
        }

        public void Dispose()
        { }
    }
}
