/*
 * Keeps each user's transfer queue as QueueItemDto rows, one per Udi and culture, and runs every
 * public call in its own scope, which is completed before it returns. Reads go through GetDtos,
 * which loads all of the user's rows. Writes use Delete and database inserts. ToDto and ToItem
 * convert between rows and items, storing a null culture as an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Persistence;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Persistence;

namespace Umbraco.Deploy.Transfer.Queue
{
    /// <summary>
    /// A transfer queue kept per user in the umbracoDeployTransferQueue table, so that it survives
    /// restarts and is shared by the servers of a load balanced site; RuntimeCacheTransferQueue is
    /// its in-memory twin and follows the same rules.
    /// </summary>
    internal class DatabaseTransferQueue : ITransferQueue
    {
        private readonly IScopeProvider _scopeProvider;

        /// <summary>
        /// Serializes the read-modify-write of Add within this process.
        /// </summary>
        private readonly object _locker = new object();

        public DatabaseTransferQueue(IScopeProvider scopeProvider)
        {
            _scopeProvider = scopeProvider;
        }

        public IReadOnlyList<QueueItem> Get(int userId)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var items = GetDtos(scope, userId).Select(ToItem).ToList();
                scope.Complete();
                return items.AsReadOnly();
            }
        }

        public bool Add(int userId, QueueItem item)
        {
            // The lock only orders callers in this process, so another server writing the same
            // table is not held back by it.
            lock (_locker)
            {
                using (var scope = _scopeProvider.CreateScope())
                {
                    var udi = item.UdiRange.Udi.ToString();
                    var culture = item.Culture ?? string.Empty;
                    // All of the user's rows for this Udi are loaded once, before any insert or
                    // delete, and the checks and culture cleanup below work on that list.
                    var dtos = GetDtos(scope, userId).Where(x => x.Udi == udi).ToList();

                    // An item is keyed by its Udi and culture, as in the runtime cache queue.
                    var existing = dtos.FirstOrDefault(x => x.Culture == culture);
                    // This stays false when an identical entry already exists, even if
                    // culture-specific rows are removed below.
                    var isNew = false;

                    if (existing == null)
                    {
                        scope.Database.Insert(ToDto(userId, item));
                        isNew = true;
                    }
                    else if (existing.Name != item.UdiRange.Name || existing.Selector != item.UdiRange.Selector || existing.ReleaseDate != item.ReleaseDate)
                    {
                        // An existing entry with different settings is replaced.
                        Delete(scope, userId, udi, culture);
                        scope.Database.Insert(ToDto(userId, item));
                        isNew = true;
                    }

                    // An item for no culture or for all cultures replaces the entries of the same
                    // Udi queued for a specific culture.
                    if (item.HasSpecificCulture == false)
                    {
                        // Rows with an empty or "*" culture are skipped. For example, with rows
                        // for en-US and da-DK, adding the Udi with a null culture and
                        // HasSpecificCulture false inserts an empty-culture row, deletes both
                        // others and returns true.
                        foreach (var dto in dtos.Where(x => string.IsNullOrEmpty(x.Culture) == false && x.Culture != "*"))
                            Delete(scope, userId, udi, dto.Culture);
                    }

                    scope.Complete();
                    return isNew;
                }
            }
        }

        public void Remove(int userId, Udi udi, string culture)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                // A null culture is matched as the empty string that ToDto stores for it, and if
                // no row matches, nothing is deleted.
                Delete(scope, userId, udi.ToString(), culture ?? string.Empty);
                scope.Complete();
            }
        }

        public bool IsEmpty(int userId)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                var empty = GetDtos(scope, userId).Count == 0;
                scope.Complete();
                return empty;
            }
        }

        public void Clear(int userId)
        {
            using (var scope = _scopeProvider.CreateScope())
            {
                // This delete has no Udi or culture condition, so every row of the user is
                // removed.
                var sql = scope.SqlContext.Sql()
                    .Where<QueueItemDto>(x => x.UserId == userId);
                scope.Database.Delete<QueueItemDto>(sql);
                scope.Complete();
            }
        }

        /// <summary>
        /// Returns every column of the user's rows, as an empty list when nothing is queued.
        /// </summary>
        private static List<QueueItemDto> GetDtos(IScope scope, int userId)
        {
            var sql = scope.SqlContext.Sql()
                .Select("*")
                .From<QueueItemDto>()
                .Where<QueueItemDto>(x => x.UserId == userId);
            return scope.Database.Fetch<QueueItemDto>(sql);
        }

        /// <summary>
        /// All three conditions must match, so callers pass the empty string for no culture.
        /// </summary>
        private static void Delete(IScope scope, int userId, string udi, string culture)
        {
            var sql = scope.SqlContext.Sql()
                .Where<QueueItemDto>(x => x.UserId == userId)
                .Where<QueueItemDto>(x => x.Udi == udi)
                .Where<QueueItemDto>(x => x.Culture == culture);
            scope.Database.Delete<QueueItemDto>(sql);
        }

        /// <summary>
        /// Null culture and name become empty strings, the form that Add and Remove compare
        /// cultures against.
        /// </summary>
        private static QueueItemDto ToDto(int userId, QueueItem item)
        {
            return new QueueItemDto
            {
                UserId = userId,
                Udi = item.UdiRange.Udi.ToString(),
                Culture = item.Culture ?? string.Empty,
                Name = item.UdiRange.Name ?? string.Empty,
                Selector = item.UdiRange.Selector,
                ReleaseDate = item.ReleaseDate
            };
        }

        /// <summary>
        /// The stored culture is handed back as it is, so an item queued with a null culture comes
        /// back with an empty one.
        /// </summary>
        private static QueueItem ToItem(QueueItemDto dto)
        {
            var range = new NamedUdiRange(Udi.Parse(dto.Udi), dto.Name, dto.Selector);
            return new QueueItem(range, dto.Culture, dto.ReleaseDate);
        }
    }
}
