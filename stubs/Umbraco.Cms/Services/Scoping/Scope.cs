// Stand-in for the host CMS: scopes, i.e. units of work over one database transaction.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using Umbraco.Core.Events;
using Umbraco.Core.Persistence;
using Umbraco.Web.Cache;

namespace Umbraco.Core.Scoping
{
    /// <summary>
    /// A unit of work: what is done in it is committed when it, and every scope around it, completes.
    /// </summary>
    public interface IScope : IDisposable
    {
        /// <summary>
        /// Gets the database of the scope, in the scope's transaction.
        /// </summary>
        IUmbracoDatabase Database { get; }

        ISqlContext SqlContext { get; }

        /// <summary>
        /// Gets the dispatcher of the events raised in the scope, or null when they are raised at once.
        /// </summary>
        IEventDispatcher Events { get; }

        /// <summary>
        /// Marks the scope as completed: its work is kept when it is disposed.
        /// </summary>
        bool Complete();
    }

    /// <summary>
    /// Holds actions to run when the outermost scope ends.
    /// </summary>
    public interface IScopeContext
    {
        /// <summary>
        /// Gets the item of a key, created once per context; the action runs with it at the end of the
        /// outermost scope (with whether the scope completed), in the order of the priorities.
        /// </summary>
        T Enlist<T>(string key, Func<T> creator, Action<bool, T> action = null, int priority = 100);
    }

    /// <summary>
    /// Creates scopes.
    /// </summary>
    public interface IScopeProvider
    {
        IScope CreateScope(
            IsolationLevel isolationLevel = IsolationLevel.Unspecified,
            RepositoryCacheMode repositoryCacheMode = RepositoryCacheMode.Unspecified,
            IEventDispatcher eventDispatcher = null,
            bool? scopeFileSystems = null,
            bool callContext = false,
            bool autoComplete = false);

        /// <summary>
        /// Creates a scope that is not ambient until it is attached.
        /// </summary>
        IScope CreateDetachedScope(
            IsolationLevel isolationLevel = IsolationLevel.Unspecified,
            RepositoryCacheMode repositoryCacheMode = RepositoryCacheMode.Unspecified,
            IEventDispatcher eventDispatcher = null,
            bool? scopeFileSystems = null);

        void AttachScope(IScope scope, bool callContext = false);

        IScope DetachScope();

        /// <summary>
        /// Gets the context of the ambient outermost scope, or null when there is no scope.
        /// </summary>
        IScopeContext Context { get; }

        ISqlContext SqlContext { get; }
    }

    /// <summary>
    /// Gets the ambient scope.
    /// </summary>
    public interface IScopeAccessor
    {
        IScope AmbientScope { get; }
    }

    /// <summary>
    /// Implements <see cref="IScopeProvider"/>: the outermost scope owns a connection and its transaction,
    /// the scopes inside it share them.
    /// </summary>
    public class ScopeProvider : IScopeProvider, IScopeAccessor
    {
        private readonly AsyncLocal<Scope> _ambient = new AsyncLocal<Scope>();

        public ScopeProvider(IUmbracoDatabaseFactory databaseFactory)
        {
            DatabaseFactory = databaseFactory;
        }

        internal IUmbracoDatabaseFactory DatabaseFactory { get; }

        public ISqlContext SqlContext => DatabaseFactory.SqlContext;

        public IScope AmbientScope => _ambient.Value;

        public IScopeContext Context => _ambient.Value?.Root.ScopeContext;

        public IScope CreateScope(
            IsolationLevel isolationLevel = IsolationLevel.Unspecified,
            RepositoryCacheMode repositoryCacheMode = RepositoryCacheMode.Unspecified,
            IEventDispatcher eventDispatcher = null,
            bool? scopeFileSystems = null,
            bool callContext = false,
            bool autoComplete = false)
        {
            var scope = new Scope(this, _ambient.Value, eventDispatcher, autoComplete);
            _ambient.Value = scope;
            return scope;
        }

        public IScope CreateDetachedScope(
            IsolationLevel isolationLevel = IsolationLevel.Unspecified,
            RepositoryCacheMode repositoryCacheMode = RepositoryCacheMode.Unspecified,
            IEventDispatcher eventDispatcher = null,
            bool? scopeFileSystems = null)
            => new Scope(this, null, eventDispatcher, false) { Detached = true };

        public void AttachScope(IScope scope, bool callContext = false)
        {
            if (!(scope is Scope s) || !s.Detached)
                throw new ArgumentException("Not a detached scope.", nameof(scope));
            if (s.Attached)
                throw new InvalidOperationException("The scope is already attached.");
            s.OrigScope = _ambient.Value;
            s.Attached = true;
            _ambient.Value = s;
        }

        public IScope DetachScope()
        {
            var scope = _ambient.Value;
            if (scope == null || !scope.Detached || !scope.Attached)
                throw new InvalidOperationException("The ambient scope is not an attached detached scope.");
            _ambient.Value = scope.OrigScope;
            scope.OrigScope = null;
            scope.Attached = false;
            return scope;
        }

        internal void OnDisposed(Scope scope)
        {
            if (scope.Detached)
            {
                if (scope.Attached && _ambient.Value == scope)
                    _ambient.Value = scope.OrigScope;
                return;
            }

            if (_ambient.Value == scope)
                _ambient.Value = scope.Parent;
        }
    }

    /// <summary>
    /// Implements <see cref="IScope"/>.
    /// </summary>
    internal class Scope : IScope
    {
        private readonly ScopeProvider _provider;
        private readonly IEventDispatcher _eventDispatcher;
        private readonly bool _autoComplete;
        private IUmbracoDatabase _database;
        private DbTransaction _transaction;
        private bool? _completed;
        private bool _childFailed;
        private bool _disposed;

        public Scope(ScopeProvider provider, Scope parent, IEventDispatcher eventDispatcher, bool autoComplete)
        {
            _provider = provider;
            Parent = parent;
            _eventDispatcher = eventDispatcher;
            _autoComplete = autoComplete;
            if (parent == null)
                ScopeContext = new ScopeContext();
        }

        public Scope Parent { get; }

        public bool Detached { get; set; }

        public bool Attached { get; set; }

        public Scope OrigScope { get; set; }

        public Scope Root => Parent == null ? this : Parent.Root;

        public ScopeContext ScopeContext { get; }

        public ISqlContext SqlContext => _provider.SqlContext;

        public IEventDispatcher Events => _eventDispatcher ?? Parent?.Events;

        public IUmbracoDatabase Database
        {
            get
            {
                if (_disposed) throw new ObjectDisposedException(GetType().FullName);
                if (Parent != null) return Parent.Database;
                if (_database == null)
                {
                    _database = _provider.DatabaseFactory.CreateDatabase();
                    // a deferred transaction: other connections can still read while this one writes
                    _transaction = _database.Connection is SqliteConnection sqlite
                        ? sqlite.BeginTransaction(true)
                        : _database.Connection.BeginTransaction();
                    _database.SetTransaction(_transaction);
                }

                return _database;
            }
        }

        public bool Complete()
        {
            if (_completed == null)
                _completed = true;
            return _completed.Value;
        }

        public void Dispose()
        {
            if (_disposed) return;
            if (_completed == null && _autoComplete)
                _completed = true;
            var completed = _completed == true && !_childFailed;
            _disposed = true;
            _provider.OnDisposed(this);

            if (Parent != null)
            {
                if (!completed) Parent._childFailed = true;
                if (_eventDispatcher != null) _eventDispatcher.ScopeExit(completed);
                return;
            }

            try
            {
                if (_transaction != null)
                {
                    if (completed) _transaction.Commit();
                    else _transaction.Rollback();
                }
            }
            finally
            {
                _transaction?.Dispose();
                var connection = _database?.Connection;
                _database?.Dispose();
                connection?.Dispose();
                _transaction = null;
                _database = null;
            }

            _eventDispatcher?.ScopeExit(completed);
            ScopeContext.ScopeExit(completed);
        }
    }

    /// <summary>
    /// Implements <see cref="IScopeContext"/>.
    /// </summary>
    internal class ScopeContext : IScopeContext
    {
        private readonly Dictionary<string, Enlisted> _enlisted = new Dictionary<string, Enlisted>();

        public T Enlist<T>(string key, Func<T> creator, Action<bool, T> action = null, int priority = 100)
        {
            if (_enlisted.TryGetValue(key, out var enlisted))
                return (T) enlisted.Item;
            var item = creator();
            _enlisted[key] = new Enlisted
            {
                Item = item,
                Priority = priority,
                Action = action == null ? (Action<bool>) null : completed => action(completed, item)
            };
            return item;
        }

        public void ScopeExit(bool completed)
        {
            List<Exception> exceptions = null;
            foreach (var enlisted in _enlisted.Values.OrderBy(x => x.Priority).ToList())
            {
                try
                {
                    enlisted.Action?.Invoke(completed);
                }
                catch (Exception e)
                {
                    (exceptions = exceptions ?? new List<Exception>()).Add(e);
                }
            }

            _enlisted.Clear();
            if (exceptions != null)
                throw new AggregateException("Exceptions were thrown by the actions enlisted in the scope context.", exceptions);
        }

        private class Enlisted
        {
            public object Item { get; set; }

            public int Priority { get; set; }

            public Action<bool> Action { get; set; }
        }
    }
}
