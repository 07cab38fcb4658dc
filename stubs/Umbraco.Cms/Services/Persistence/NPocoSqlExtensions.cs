// Stand-in for the host CMS: the typed SQL builder over NPoco (tables and columns read off the DTOs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using NPoco;

namespace Umbraco.Core.Persistence
{
    /// <summary>
    /// Builds SQL from DTO types and expressions over their properties.
    /// </summary>
    public static class NPocoSqlExtensions
    {
        /// <summary>
        /// Appends <c>SELECT COUNT(*)</c>.
        /// </summary>
        public static Sql<ISqlContext> SelectCount(this Sql<ISqlContext> sql)
            => sql.Select("COUNT(*)");

        /// <summary>
        /// Appends a SELECT of the given columns of a DTO (all of its columns when none is given).
        /// </summary>
        public static Sql<ISqlContext> Select<TDto>(this Sql<ISqlContext> sql, params Expression<Func<TDto, object>>[] fields)
            => sql.Select(SelectColumns(fields));

        /// <summary>
        /// Appends more columns to a SELECT.
        /// </summary>
        public static Sql<ISqlContext> AndSelect<TDto>(this Sql<ISqlContext> sql, params Expression<Func<TDto, object>>[] fields)
            => sql.Append(", " + SelectColumns(fields));

        /// <summary>
        /// Appends <c>FROM</c> the table of a DTO.
        /// </summary>
        public static Sql<ISqlContext> From<TDto>(this Sql<ISqlContext> sql)
            => sql.From(QuotedTable(typeof(TDto)));

        public static Sql<ISqlContext>.SqlJoinClause<ISqlContext> InnerJoin<TDto>(this Sql<ISqlContext> sql)
            => sql.InnerJoin(QuotedTable(typeof(TDto)));

        public static Sql<ISqlContext>.SqlJoinClause<ISqlContext> LeftJoin<TDto>(this Sql<ISqlContext> sql)
            => sql.LeftJoin(QuotedTable(typeof(TDto)));

        /// <summary>
        /// Joins on one column of each table being equal.
        /// </summary>
        public static Sql<ISqlContext> On<TLeft, TRight>(this Sql<ISqlContext>.SqlJoinClause<ISqlContext> join,
            Expression<Func<TLeft, object>> leftField, Expression<Func<TRight, object>> rightField)
            => join.On(QuotedColumn(typeof(TLeft), GetMember(leftField.Body)) + " = " + QuotedColumn(typeof(TRight), GetMember(rightField.Body)));

        /// <summary>
        /// Joins on a condition over both tables.
        /// </summary>
        public static Sql<ISqlContext> On<TLeft, TRight>(this Sql<ISqlContext>.SqlJoinClause<ISqlContext> join,
            Expression<Func<TLeft, TRight, bool>> predicate)
        {
            var translator = new SqlExpressionTranslator();
            var text = translator.Translate(predicate);
            return join.On(text, translator.Arguments.ToArray());
        }

        /// <summary>
        /// Appends a WHERE condition over the columns of a DTO.
        /// </summary>
        public static Sql<ISqlContext> Where<TDto>(this Sql<ISqlContext> sql, Expression<Func<TDto, bool>> predicate)
        {
            var translator = new SqlExpressionTranslator();
            var text = translator.Translate(predicate);
            return sql.Where(text, translator.Arguments.ToArray());
        }

        /// <summary>
        /// Appends a WHERE condition that a column of a DTO is one of the values.
        /// </summary>
        public static Sql<ISqlContext> WhereIn<TDto>(this Sql<ISqlContext> sql, Expression<Func<TDto, object>> field, IEnumerable values)
        {
            var column = QuotedColumn(typeof(TDto), GetMember(field.Body));
            var list = values.Cast<object>().ToArray();
            return list.Length == 0
                ? sql.Where("1 = 0")
                : sql.Where(column + " IN (@0)", new object[] { list });
        }

        /// <summary>
        /// Appends an UPDATE of the table of a DTO, with the columns that the builder sets.
        /// </summary>
        public static Sql<ISqlContext> Update<TDto>(this Sql<ISqlContext> sql, Func<SqlUpd<TDto>, SqlUpd<TDto>> updates)
        {
            var upd = updates(new SqlUpd<TDto>());
            sql.Append("UPDATE " + QuotedTable(typeof(TDto)) + " SET");
            var first = true;
            foreach (var set in upd.SetExpressions)
            {
                sql.Append((first ? "" : ", ") + QuoteName(GetColumnName(typeof(TDto), set.Item1)) + " = @0", set.Item2);
                first = false;
            }

            return sql;
        }

        /// <summary>
        /// Inserts records one by one (SQLite has no bulk copy); returns the number inserted.
        /// </summary>
        public static int BulkInsertRecords<T>(this IUmbracoDatabase database, IEnumerable<T> records, bool useNativeBulkInsert = true)
        {
            // The useNativeBulkInsert argument is ignored here, and each record goes through its
            // own Insert call; Umbraco's version uses a native bulk copy on SQL Server when that
            // argument is true.
            var count = 0;
            foreach (var record in records)
            {
                database.Insert(record);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Names are always put in square brackets, whatever SqlSyntax the context holds, whereas
        /// Umbraco's builder quotes them through the context's syntax provider.
        /// </summary>
        internal static string QuoteName(string name) => "[" + name + "]";

        internal static string TableName(Type dtoType)
            => dtoType.GetCustomAttribute<TableNameAttribute>()?.Value ?? dtoType.Name;

        internal static string QuotedTable(Type dtoType) => QuoteName(TableName(dtoType));

        internal static string GetColumnName(Type dtoType, MemberInfo member)
        {
            var property = dtoType.GetProperty(member.Name) ?? (PropertyInfo) member;
            var column = property.GetCustomAttribute<ColumnAttribute>();
            return string.IsNullOrEmpty(column?.Name) ? property.Name : column.Name;
        }

        internal static string QuotedColumn(Type dtoType, MemberInfo member)
            => QuotedTable(dtoType) + "." + QuoteName(GetColumnName(dtoType, member));

        internal static MemberInfo GetMember(Expression expression)
        {
            while (expression is UnaryExpression unary)
                expression = unary.Operand;
            if (expression is MemberExpression member)
                return member.Member;
            throw new NotSupportedException("Expected a property of a DTO, got " + expression + ".");
        }

        private static string SelectColumns<TDto>(Expression<Func<TDto, object>>[] fields)
        {
            // With no fields, this selects every public property that has neither a ResultColumn
            // nor an Ignore attribute, even on a DTO marked ExplicitColumns, where NPoco would
            // leave out properties without a Column attribute; each column is aliased by its
            // property name.
            if (fields == null || fields.Length == 0)
                return string.Join(", ", typeof(TDto).GetProperties()
                    .Where(x => x.GetCustomAttribute<ResultColumnAttribute>() == null && x.GetCustomAttribute<IgnoreAttribute>() == null)
                    .Select(x => QuotedColumn(typeof(TDto), x) + " AS " + QuoteName(x.Name)));
            return string.Join(", ", fields.Select(x => GetMember(x.Body))
                .Select(x => QuotedColumn(typeof(TDto), x) + " AS " + QuoteName(x.Name)));
        }
    }

    /// <summary>
    /// The columns set by an UPDATE.
    /// </summary>
    public class SqlUpd<TDto>
    {
        internal List<Tuple<MemberInfo, object>> SetExpressions { get; } = new List<Tuple<MemberInfo, object>>();

        public SqlUpd<TDto> Set(Expression<Func<TDto, object>> field, object value)
        {
            SetExpressions.Add(Tuple.Create(NPocoSqlExtensions.GetMember(field.Body), value));
            return this;
        }
    }

    /// <summary>
    /// Turns a condition over DTO properties into SQL with positional arguments (@0, @1...).
    /// </summary>
    internal class SqlExpressionTranslator
    {
        public List<object> Arguments { get; } = new List<object>();

        public string Translate(LambdaExpression lambda) => Visit(lambda.Body);

        private string Visit(Expression expression)
        {
            switch (expression)
            {
                case BinaryExpression binary:
                    return VisitBinary(binary);
                case UnaryExpression unary when unary.NodeType == ExpressionType.Not:
                    return "NOT (" + Visit(unary.Operand) + ")";
                case UnaryExpression unary when unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked:
                    return Visit(unary.Operand);
                case MemberExpression member when IsColumn(member):
                    return member.Type == typeof(bool)
                        ? Column(member) + " = 1"
                        : Column(member);
                case MethodCallExpression call when call.Method.Name == "Contains" && call.Object != null && call.Object.Type == typeof(string) && IsColumn(call.Object):
                    return Column((MemberExpression) Strip(call.Object)) + " LIKE @" + AddArgument("%" + Evaluate(call.Arguments[0]) + "%");
                case MethodCallExpression call when call.Method.Name == "Contains" && IsColumn(call.Arguments.Last()):
                    var values = ((IEnumerable) Evaluate(call.Object ?? call.Arguments[0])).Cast<object>().ToArray();
                    return values.Length == 0 ? "1 = 0" : Column((MemberExpression) Strip(call.Arguments.Last())) + " IN (@" + AddArgument(values) + ")";
                default:
                    // Any other node is evaluated locally as a value, including calls such as
                    // StartsWith or EndsWith on a column. Umbraco's expression visitor translates
                    // those string methods into SQL, but here a node that refers to the lambda's
                    // parameter throws when it is compiled.
                    return "@" + AddArgument(Evaluate(expression));
            }
        }

        private string VisitBinary(BinaryExpression binary)
        {
            string op;
            switch (binary.NodeType)
            {
                case ExpressionType.AndAlso: return "(" + VisitCondition(binary.Left) + " AND " + VisitCondition(binary.Right) + ")";
                case ExpressionType.OrElse: return "(" + VisitCondition(binary.Left) + " OR " + VisitCondition(binary.Right) + ")";
                case ExpressionType.Equal: op = "="; break;
                case ExpressionType.NotEqual: op = "<>"; break;
                case ExpressionType.LessThan: op = "<"; break;
                case ExpressionType.LessThanOrEqual: op = "<="; break;
                case ExpressionType.GreaterThan: op = ">"; break;
                case ExpressionType.GreaterThanOrEqual: op = ">="; break;
                default: throw new NotSupportedException("Operator " + binary.NodeType + " is not supported.");
            }

            var leftIsColumn = IsColumn(binary.Left);
            var rightIsColumn = IsColumn(binary.Right);
            var left = leftIsColumn ? Column((MemberExpression) Strip(binary.Left)) : null;
            var right = rightIsColumn ? Column((MemberExpression) Strip(binary.Right)) : null;
            if (leftIsColumn && !rightIsColumn)
            {
                var value = Evaluate(binary.Right);
                if (value == null) return left + (op == "=" ? " IS NULL" : " IS NOT NULL");
                return left + " " + op + " @" + AddArgument(value);
            }

            if (rightIsColumn && !leftIsColumn)
            {
                var value = Evaluate(binary.Left);
                if (value == null) return right + (op == "=" ? " IS NULL" : " IS NOT NULL");
                return "@" + AddArgument(value) + " " + op + " " + right;
            }

            return (left ?? Visit(binary.Left)) + " " + op + " " + (right ?? Visit(binary.Right));
        }

        private string VisitCondition(Expression expression) => Visit(expression);

        private int AddArgument(object value)
        {
            Arguments.Add(value);
            return Arguments.Count - 1;
        }

        private static Expression Strip(Expression expression)
        {
            while (expression is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
                expression = unary.Operand;
            return expression;
        }

        private static bool IsColumn(Expression expression)
            => Strip(expression) is MemberExpression member && member.Expression is ParameterExpression;

        private static string Column(MemberExpression member)
            => NPocoSqlExtensions.QuotedColumn(member.Expression.Type, member.Member);

        private static object Evaluate(Expression expression)
        {
            expression = Strip(expression);
            if (expression is ConstantExpression constant) return constant.Value;
            return Expression.Lambda(Expression.Convert(expression, typeof(object))).Compile().DynamicInvoke();
        }
    }
}
