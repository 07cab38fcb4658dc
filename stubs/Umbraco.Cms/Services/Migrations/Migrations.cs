// Stand-in for the host CMS: migrations, i.e. steps that change the database schema or data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NPoco;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;
using Umbraco.Core.Persistence.SqlSyntax;

namespace Umbraco.Core.Migrations
{
    /// <summary>
    /// What a migration works with.
    /// </summary>
    public interface IMigrationContext
    {
        IUmbracoDatabase Database { get; }

        ISqlContext SqlContext { get; }

        ILogger Logger { get; }
    }

    /// <summary>
    /// Implements <see cref="IMigrationContext"/>.
    /// </summary>
    public class MigrationContext : IMigrationContext
    {
        public MigrationContext(IUmbracoDatabase database, ILogger logger)
        {
            Database = database;
            Logger = logger;
        }

        public IUmbracoDatabase Database { get; }

        public ISqlContext SqlContext => Database.SqlContext;

        public ILogger Logger { get; }
    }

    /// <summary>
    /// A migration.
    /// </summary>
    public interface IMigration
    {
        void Migrate();
    }

    /// <summary>
    /// The base class of migrations, with builders for the usual schema and data changes.
    /// </summary>
    public abstract class MigrationBase : IMigration
    {
        protected MigrationBase(IMigrationContext context)
        {
            Context = context;
        }

        protected IMigrationContext Context { get; }

        protected ILogger Logger => Context.Logger;

        protected IUmbracoDatabase Database => Context.Database;

        protected ISqlSyntaxProvider SqlSyntax => Context.SqlContext.SqlSyntax;

        /// <summary>
        /// Creates tables.
        /// </summary>
        protected CreateBuilder Create => new CreateBuilder(Context);

        /// <summary>
        /// Inserts rows.
        /// </summary>
        protected InsertBuilder Insert => new InsertBuilder(Context);

        /// <summary>
        /// Executes SQL.
        /// </summary>
        protected ExecuteBuilder Execute => new ExecuteBuilder(Context);

        protected Sql<ISqlContext> Sql() => Context.SqlContext.Sql();

        protected Sql<ISqlContext> Sql(string sql, params object[] args) => Context.SqlContext.Sql(sql, args);

        protected bool TableExists(string tableName)
            => SqlSyntax.GetTablesInSchema(Database).Any(x => string.Equals(x, tableName, StringComparison.OrdinalIgnoreCase));

        public abstract void Migrate();
    }

    /// <summary>
    /// A built change that runs when <see cref="Do"/> is called.
    /// </summary>
    public interface IExecutableBuilder
    {
        void Do();
    }

    public class CreateBuilder
    {
        private readonly IMigrationContext _context;

        public CreateBuilder(IMigrationContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Creates the table of a DTO, from its annotations.
        /// </summary>
        public IExecutableBuilder Table<TDto>()
            => new ExecutableBuilder(() => _context.Database.Execute(_context.SqlContext.SqlSyntax.FormatCreateTable(typeof(TDto))));
    }

    public class InsertBuilder
    {
        private readonly IMigrationContext _context;

        public InsertBuilder(IMigrationContext context)
        {
            _context = context;
        }

        public InsertIntoBuilder IntoTable(string tableName) => new InsertIntoBuilder(_context, tableName);
    }

    /// <summary>
    /// Inserts rows, each given as an object whose properties are the columns.
    /// </summary>
    public class InsertIntoBuilder : IExecutableBuilder
    {
        private readonly IMigrationContext _context;
        private readonly string _tableName;
        private readonly List<object> _rows = new List<object>();

        public InsertIntoBuilder(IMigrationContext context, string tableName)
        {
            _context = context;
            _tableName = tableName;
        }

        public InsertIntoBuilder Row(object row)
        {
            _rows.Add(row);
            return this;
        }

        public void Do()
        {
            var syntax = _context.SqlContext.SqlSyntax;
            foreach (var row in _rows)
            {
                var properties = row.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var sql = "INSERT INTO " + syntax.GetQuotedTableName(_tableName)
                    + " (" + string.Join(", ", properties.Select(x => syntax.GetQuotedColumnName(x.Name))) + ")"
                    + " VALUES (" + string.Join(", ", properties.Select((x, i) => "@" + i)) + ")";
                _context.Database.Execute(sql, properties.Select(x => x.GetValue(row)).ToArray());
            }
        }
    }

    public class ExecuteBuilder
    {
        private readonly IMigrationContext _context;

        public ExecuteBuilder(IMigrationContext context)
        {
            _context = context;
        }

        public IExecutableBuilder Sql(string sqlStatement)
            => new ExecutableBuilder(() => _context.Database.Execute(sqlStatement));
    }

    internal class ExecutableBuilder : IExecutableBuilder
    {
        private readonly Action _action;

        public ExecutableBuilder(Action action)
        {
            _action = action;
        }

        public void Do() => _action();
    }

    /// <summary>
    /// Builds migrations, with their dependencies from the container.
    /// </summary>
    public interface IMigrationBuilder
    {
        IMigration Build(Type migrationType, IMigrationContext context);
    }

    /// <summary>
    /// Implements <see cref="IMigrationBuilder"/> through the container.
    /// </summary>
    public class MigrationBuilder : IMigrationBuilder
    {
        private readonly IFactory _factory;

        public MigrationBuilder(IFactory factory)
        {
            _factory = factory;
        }

        public IMigration Build(Type migrationType, IMigrationContext context)
        {
            var constructor = migrationType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .OrderByDescending(x => x.GetParameters().Length)
                .First();
            var arguments = constructor.GetParameters()
                .Select(x => x.ParameterType == typeof(IMigrationContext) ? context : _factory.GetInstance(x.ParameterType))
                .ToArray();
            return (IMigration) constructor.Invoke(arguments);
        }
    }

    /// <summary>
    /// A plan of migrations: a chain of states, each reached from the one before by a migration.
    /// </summary>
    public class MigrationPlan
    {
        private readonly Dictionary<string, Transition> _transitions = new Dictionary<string, Transition>();
        private string _prevState;

        public MigrationPlan(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Gets the state that the plan starts from.
        /// </summary>
        public string InitialState { get; private set; }

        /// <summary>
        /// Gets the state that the plan ends at.
        /// </summary>
        public string FinalState { get; private set; }

        /// <summary>
        /// Sets the state that the next transition starts from.
        /// </summary>
        public MigrationPlan From(string sourceState)
        {
            _prevState = sourceState ?? throw new ArgumentNullException(nameof(sourceState));
            if (InitialState == null) InitialState = sourceState;
            return this;
        }

        /// <summary>
        /// Adds a transition to a state, through a migration.
        /// </summary>
        public MigrationPlan To<TMigration>(string targetState)
            where TMigration : IMigration
            => To(targetState, typeof(TMigration));

        public MigrationPlan To(string targetState, Type migrationType)
        {
            if (_prevState == null) throw new InvalidOperationException("From must be called first.");
            if (string.IsNullOrWhiteSpace(targetState)) throw new ArgumentNullException(nameof(targetState));
            if (_transitions.ContainsKey(_prevState))
                throw new InvalidOperationException($"A transition from state \"{_prevState}\" already exists.");
            if (_transitions.Values.Any(x => x.TargetState == targetState) || targetState == InitialState)
                throw new InvalidOperationException($"State \"{targetState}\" is reached twice.");
            _transitions[_prevState] = new Transition(_prevState, targetState, migrationType);
            _prevState = targetState;
            FinalState = targetState;
            return this;
        }

        /// <summary>
        /// Runs the migration that leaves a state and returns the state that it reaches.
        /// </summary>
        public string ExecuteNext(IMigrationContext context, string fromState, IMigrationBuilder migrationBuilder, ILogger logger)
        {
            var state = fromState ?? string.Empty;
            if (!_transitions.TryGetValue(state, out var transition))
                throw new InvalidOperationException($"Unknown state \"{state}\" of plan \"{Name}\".");

            logger.Info<MigrationPlan>("Execute {MigrationType} ({SourceState} => {TargetState}).", transition.MigrationType.Name, transition.SourceState, transition.TargetState);
            migrationBuilder.Build(transition.MigrationType, context).Migrate();
            return transition.TargetState;
        }

        private class Transition
        {
            public Transition(string sourceState, string targetState, Type migrationType)
            {
                SourceState = sourceState;
                TargetState = targetState;
                MigrationType = migrationType;
            }

            public string SourceState { get; }

            public string TargetState { get; }

            public Type MigrationType { get; }
        }
    }
}
