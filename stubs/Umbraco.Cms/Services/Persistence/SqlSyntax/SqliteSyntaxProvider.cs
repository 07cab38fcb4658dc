// Stand-in for the host CMS: the SQL dialect of the stand-in's database (SQLite).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NPoco;
using Umbraco.Core.Persistence.DatabaseAnnotations;

namespace Umbraco.Core.Persistence.SqlSyntax
{
    /// <summary>
    /// Writes the SQL that differs between databases.
    /// </summary>
    public interface ISqlSyntaxProvider
    {
        string GetQuotedTableName(string tableName);

        string GetQuotedColumnName(string columnName);

        /// <summary>
        /// Gets the names of the tables of the database.
        /// </summary>
        IEnumerable<string> GetTablesInSchema(IDatabase db);

        /// <summary>
        /// Gets the CREATE TABLE statement of a DTO, from its annotations.
        /// </summary>
        string FormatCreateTable(Type dtoType);
    }

    /// <summary>
    /// The SQLite dialect.
    /// </summary>
    public class SqliteSyntaxProvider : ISqlSyntaxProvider
    {
        public string GetQuotedTableName(string tableName) => "[" + tableName + "]";

        public string GetQuotedColumnName(string columnName) => "[" + columnName + "]";

        /// <summary>
        /// Lists every row of type table in sqlite_master, which takes in SQLite's own
        /// sqlite_sequence once a table with AUTOINCREMENT exists, unlike Umbraco's SQL Server
        /// provider, which reads INFORMATION_SCHEMA.TABLES.
        /// </summary>
        public IEnumerable<string> GetTablesInSchema(IDatabase db)
            => db.Fetch<string>("SELECT name FROM sqlite_master WHERE type = 'table'");

        public string FormatCreateTable(Type dtoType)
        {
            var table = DtoTable.Get(dtoType);
            var columns = new List<string>();
            foreach (var column in table.Columns)
            {
                var definition = GetQuotedColumnName(column.Name) + " " + GetColumnType(column);
                if (column.IsSinglePrimaryKey)
                    definition += column.AutoIncrement ? " PRIMARY KEY AUTOINCREMENT" : " PRIMARY KEY";
                definition += column.Nullable ? " NULL" : " NOT NULL";
                columns.Add(definition);
            }

            if (table.KeyColumns.Length > 1)
            {
                columns.Add("CONSTRAINT " + GetQuotedColumnName(table.KeyName ?? "PK_" + table.Name) + " PRIMARY KEY ("
                    + string.Join(", ", table.KeyColumns.Select(GetQuotedColumnName)) + ")");
            }

            return "CREATE TABLE " + GetQuotedTableName(table.Name) + " (" + string.Join(", ", columns) + ")";
        }

        private static string GetColumnType(DtoColumn column)
        {
            var type = Nullable.GetUnderlyingType(column.Type) ?? column.Type;
            if (column.AutoIncrement && column.IsSinglePrimaryKey) return "INTEGER";
            // SQLite does not enforce the declared length of NVARCHAR, so a string longer than its
            // Length attribute is stored whole instead of being rejected as on SQL Server.
            if (type == typeof(string)) return column.Length > 0 ? "NVARCHAR(" + column.Length + ")" : "NVARCHAR(255)";
            if (type == typeof(bool)) return "BIT";
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte) || type.IsEnum) return "INTEGER";
            if (type == typeof(long)) return "BIGINT";
            if (type == typeof(Guid)) return "UNIQUEIDENTIFIER";
            if (type == typeof(DateTime)) return "DATETIME";
            if (type == typeof(decimal)) return "DECIMAL";
            if (type == typeof(double) || type == typeof(float)) return "FLOAT";
            if (type == typeof(byte[])) return "BLOB";
            return "NTEXT";
        }
    }

    /// <summary>
    /// The table of a DTO read off its NPoco and database annotations.
    /// </summary>
    internal class DtoTable
    {
        public string Name { get; private set; }

        public string KeyName { get; private set; }

        public string[] KeyColumns { get; private set; }

        public List<DtoColumn> Columns { get; } = new List<DtoColumn>();

        public static DtoTable Get(Type dtoType)
        {
            var table = new DtoTable
            {
                Name = dtoType.GetCustomAttribute<TableNameAttribute>()?.Value ?? dtoType.Name
            };
            var explicitColumns = dtoType.GetCustomAttribute<ExplicitColumnsAttribute>() != null;
            var primaryKey = dtoType.GetCustomAttribute<PrimaryKeyAttribute>();
            var keyColumns = primaryKey?.Value?.Split(',').Select(x => x.Trim()).ToArray() ?? new string[0];
            var autoIncrement = primaryKey?.AutoIncrement ?? false;

            foreach (var property in dtoType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var columnAttribute = property.GetCustomAttribute<ColumnAttribute>();
                if (columnAttribute is ResultColumnAttribute || property.GetCustomAttribute<IgnoreAttribute>() != null)
                    continue;
                if (explicitColumns && columnAttribute == null)
                    continue;
                var column = new DtoColumn
                {
                    Name = string.IsNullOrEmpty(columnAttribute?.Name) ? property.Name : columnAttribute.Name,
                    Type = property.PropertyType,
                    Length = property.GetCustomAttribute<LengthAttribute>()?.Length ?? 0
                };

                var keyAttribute = property.GetCustomAttribute<PrimaryKeyColumnAttribute>();
                if (keyAttribute != null)
                {
                    table.KeyName = keyAttribute.Name;
                    autoIncrement = keyAttribute.AutoIncrement;
                    keyColumns = string.IsNullOrWhiteSpace(keyAttribute.OnColumns)
                        ? new[] { column.Name }
                        : keyAttribute.OnColumns.Split(',').Select(x => x.Trim()).ToArray();
                }

                var nullSetting = property.GetCustomAttribute<NullSettingAttribute>();
                var type = property.PropertyType;
                column.Nullable = nullSetting != null
                    ? nullSetting.NullSetting == NullSettings.Null
                    : !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
                table.Columns.Add(column);
            }

            table.KeyColumns = keyColumns;
            foreach (var column in table.Columns)
            {
                if (keyColumns.Contains(column.Name, StringComparer.OrdinalIgnoreCase))
                {
                    column.Nullable = false;
                    column.IsSinglePrimaryKey = keyColumns.Length == 1;
                    column.AutoIncrement = autoIncrement && keyColumns.Length == 1
                        && (column.Type == typeof(int) || column.Type == typeof(long));
                }
            }

            return table;
        }
    }

    internal class DtoColumn
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        public int Length { get; set; }

        public bool Nullable { get; set; }

        public bool IsSinglePrimaryKey { get; set; }

        public bool AutoIncrement { get; set; }
    }
}
