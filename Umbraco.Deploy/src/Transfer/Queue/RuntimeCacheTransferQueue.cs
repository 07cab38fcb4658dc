using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Cache;
using Umbraco.Deploy.Extensions;


namespace Umbraco.Deploy.Transfer.Queue
{
    /// <summary>
    /// The queue list is held by reference in the application cache, so changes made to it here
    /// persist until the cache entry is evicted, after which the user's queue starts empty again.
    /// </summary>
    internal class RuntimeCacheTransferQueue : ITransferQueue
    {
        private readonly IAppPolicyCache _runtimeCacheProvider;
        private const string DeployQueueCacheKeyPrefix = "DeployQueue_";

        public RuntimeCacheTransferQueue(IAppPolicyCache runtimeCacheProvider)
        {
            _runtimeCacheProvider = runtimeCacheProvider;
        }

        public IReadOnlyList<QueueItem> Get(int userId)
        {
            return GetQueueInternal(userId).AsReadOnly();
        }

        private List<QueueItem> GetQueueInternal(int userId)
        {
            // The key is per user, for example "DeployQueue_5" for user 5.
            return _runtimeCacheProvider.GetCacheItem(DeployQueueCacheKeyPrefix + userId, () => new List<QueueItem>());
        }

        public bool Add(int userId, QueueItem item)
        {
            var queue = GetQueueInternal(userId);
            // Culture is compared exactly, so an item with culture "*" does not match an existing
            // item with a null or empty culture.
            var existing = queue.FirstOrDefault(x => x.UdiRange.Udi == item.UdiRange.Udi && x.Culture == item.Culture);
            var isNew = false;

            if (existing == null)
            {
                // If there is no existing entry, add the new item.
                queue.Add(item);
                isNew = true;
            }
            else if (existing.UdiRange != item.UdiRange)
            {
                // If there is an existing entry with different settings, update it.
                queue.Replace(existing, new QueueItem(item.UdiRange, item.Culture, item.ReleaseDate));
                // Replacing an entry counts as new, so callers see true whenever the stored range
                // changed.
                isNew = true;
            }

            // This runs after the add or replace step, so a culture-wide item removes the
            // specific-culture entries for the same Udi but keeps itself.
            if (string.IsNullOrEmpty(item.Culture) || item.Culture == "*")
            {
                // If the new item is for no culture or the invariant culture, then remove any entries for a specific culture.
                queue.RemoveAll(x => x.UdiRange.Udi == item.UdiRange.Udi && x.HasSpecificCulture);
            }

            return isNew;
        }

        public void Remove(int userId, Udi udi, string culture)
        {
            var queue = GetQueueInternal(userId);
            // A null culture is matched as the empty string, on both sides.
            var item = queue.FirstOrDefault(x => x.UdiRange.Udi == udi && (x.Culture ?? string.Empty) == (culture ?? string.Empty));
            if (item != null) queue.Remove(item);
        }

        public bool IsEmpty(int userId)
        {
            var queue = GetQueueInternal(userId);
            return queue.Any() == false;
        }

        public void Clear(int userId)
        {
            var queue = GetQueueInternal(userId);
            queue.Clear();
        }
    }
}
