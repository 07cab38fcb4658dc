// Stand-in for the host's forms add-on: keeps definitions in the CMS database (table UFDefinitions), as JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Umbraco.Core.Persistence;
using Umbraco.Core.Scoping;

namespace Umbraco.Forms.Core.Services
{
    /// <summary>
    /// Keeps the definitions of one kind in the table UFDefinitions (kind, id, definition).
    /// </summary>
    internal class DatabaseStore<T>
        where T : class
    {
        private readonly IScopeProvider _scopeProvider;
        private readonly string _kind;
        private readonly Func<T, Guid> _getId;
        private readonly Type _storedType;

        public DatabaseStore(IScopeProvider scopeProvider, string kind, Func<T, Guid> getId, Type storedType = null)
        {
            _scopeProvider = scopeProvider;
            _kind = kind;
            _getId = getId;
            _storedType = storedType ?? typeof(T);
        }

        private static void EnsureTable(IUmbracoDatabase database)
            => database.Execute("CREATE TABLE IF NOT EXISTS UFDefinitions (kind NVARCHAR(32) NOT NULL, id NVARCHAR(36) NOT NULL, definition NTEXT NOT NULL, PRIMARY KEY (kind, id))");

        private T Read(string json) => (T) JsonConvert.DeserializeObject(json, _storedType);

        public IEnumerable<T> GetAll()
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                EnsureTable(scope.Database);
                var items = scope.Database.Fetch<string>("SELECT definition FROM UFDefinitions WHERE kind = @0 ORDER BY id", _kind)
                    .Select(Read)
                    .ToList();
                scope.Complete();
                return items;
            }
        }

        /// <summary>
        /// Gets a definition, or null when there is none with that id.
        /// </summary>
        public T Get(Guid id)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                EnsureTable(scope.Database);
                var json = scope.Database.ExecuteScalar<string>("SELECT definition FROM UFDefinitions WHERE kind = @0 AND id = @1", _kind, id.ToString("D"));
                scope.Complete();
                return json == null ? null : Read(json);
            }
        }

        /// <summary>
        /// Inserts a definition; fails when there is one with that id already.
        /// </summary>
        public void Insert(T item)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                EnsureTable(scope.Database);
                scope.Database.Execute("INSERT INTO UFDefinitions (kind, id, definition) VALUES (@0, @1, @2)",
                    _kind, _getId(item).ToString("D"), JsonConvert.SerializeObject(item));
                scope.Complete();
            }
        }

        /// <summary>
        /// Updates a definition; fails with <see cref="EntityNotFoundException"/> when there is none with that id.
        /// </summary>
        public void Update(T item)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                EnsureTable(scope.Database);
                var id = _getId(item);
                var count = scope.Database.Execute("UPDATE UFDefinitions SET definition = @2 WHERE kind = @0 AND id = @1",
                    _kind, id.ToString("D"), JsonConvert.SerializeObject(item));
                // nothing is written when there is none: the caller's transaction stays whole
                scope.Complete();
                if (count == 0)
                    throw new EntityNotFoundException(id, $"There is no {_kind} with id {id}.");
            }
        }

        public void Delete(Guid id)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                EnsureTable(scope.Database);
                scope.Database.Execute("DELETE FROM UFDefinitions WHERE kind = @0 AND id = @1", _kind, id.ToString("D"));
                scope.Complete();
            }
        }
    }
}
