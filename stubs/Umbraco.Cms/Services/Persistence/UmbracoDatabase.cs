// Stand-in for the host CMS: the database (NPoco over SQLite in the site's App_Data).
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Web.Hosting;
using Mono.Data.Sqlite;
using NPoco;
using Umbraco.Core.Persistence.SqlSyntax;

namespace Umbraco.Core.Persistence
{
    /// <summary>
    /// The database of the CMS.
    /// </summary>
    public interface IUmbracoDatabase : IDatabase
    {
        /// <summary>
        /// Gets the context that builds the SQL of this database.
        /// </summary>
        ISqlContext SqlContext { get; }
    }

    /// <summary>
    /// The database of the CMS, on one connection.
    /// </summary>
    public class UmbracoDatabase : Database, IUmbracoDatabase
    {
        public UmbracoDatabase(DbConnection connection, ISqlContext sqlContext)
            : base(connection, sqlContext.DatabaseType, IsolationLevel.Serializable)
        {
            SqlContext = sqlContext;
            EnableAutoSelect = true;
        }

        public ISqlContext SqlContext { get; }

        /// <summary>
        /// Disposes of the database and of the connection that it was created on.
        /// </summary>
        public new void Dispose()
        {
            var connection = Connection;
            base.Dispose();
            connection?.Dispose();
        }
    }

    /// <summary>
    /// Creates the databases of the CMS.
    /// </summary>
    public interface IUmbracoDatabaseFactory
    {
        /// <summary>
        /// Creates a database on a new connection; the caller disposes of it.
        /// </summary>
        IUmbracoDatabase CreateDatabase();

        string ConnectionString { get; }

        ISqlContext SqlContext { get; }
    }

    /// <summary>
    /// Creates SQLite databases from the connection string named <c>umbracoDbDSN</c>.
    /// </summary>
    public class UmbracoDatabaseFactory : IUmbracoDatabaseFactory
    {
        /// <summary>
        /// The name of the connection string of the CMS.
        /// </summary>
        public const string ConnectionStringName = "umbracoDbDSN";

        private readonly object _locker = new object();
        private bool _initialized;

        public UmbracoDatabaseFactory()
            : this(GetConfiguredConnectionString())
        { }

        public UmbracoDatabaseFactory(string connectionString)
        {
            ConnectionString = connectionString;
            SqlContext = new SqlContext(new SqliteSyntaxProvider(), DatabaseType.SQLite);
        }

        public string ConnectionString { get; }

        public ISqlContext SqlContext { get; }

        public IUmbracoDatabase CreateDatabase()
        {
            var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                // waits for the other connections' write transactions rather than failing at once
                command.CommandText = "PRAGMA busy_timeout = 30000;";
                command.ExecuteNonQuery();
                if (!_initialized)
                {
                    lock (_locker)
                    {
                        command.CommandText = "PRAGMA journal_mode = WAL;";
                        command.ExecuteNonQuery();
                        _initialized = true;
                    }
                }
            }

            return new UmbracoDatabase(connection, SqlContext);
        }

        /// <summary>
        /// Gets the configured connection string, or the default one: a SQLite file in the site's App_Data.
        /// </summary>
        private static string GetConfiguredConnectionString()
        {
            var dataDirectory = HostingEnvironment.IsHosted
                ? HostingEnvironment.MapPath("~/App_Data")
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            Directory.CreateDirectory(dataDirectory);

            var connectionString = ConfigurationManager.ConnectionStrings[ConnectionStringName]?.ConnectionString;
            if (string.IsNullOrWhiteSpace(connectionString))
                connectionString = "Data Source=|DataDirectory|/Umbraco.sqlite.db;Version=3;BinaryGUID=False";
            return connectionString.Replace("|DataDirectory|", dataDirectory);
        }
    }

    /// <summary>
    /// Builds the SQL of the databases.
    /// </summary>
    public interface ISqlContext
    {
        ISqlSyntaxProvider SqlSyntax { get; }

        DatabaseType DatabaseType { get; }

        Sql<ISqlContext> Sql();

        Sql<ISqlContext> Sql(string sql, params object[] args);
    }

    /// <summary>
    /// Implements <see cref="ISqlContext"/>.
    /// </summary>
    public class SqlContext : ISqlContext
    {
        public SqlContext(ISqlSyntaxProvider sqlSyntax, DatabaseType databaseType)
        {
            SqlSyntax = sqlSyntax;
            DatabaseType = databaseType;
        }

        public ISqlSyntaxProvider SqlSyntax { get; }

        public DatabaseType DatabaseType { get; }

        public Sql<ISqlContext> Sql() => NPoco.Sql.BuilderFor((ISqlContext) this);

        public Sql<ISqlContext> Sql(string sql, params object[] args) => Sql().Append(sql, args);
    }
}
