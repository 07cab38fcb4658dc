/*
 * Per-user transfer queue: every operation is scoped by user id, and an item is removed by its UDI
 * together with a culture.
 */
using System.Collections.Generic;
using Umbraco.Core;

namespace Umbraco.Deploy.Transfer.Queue
{
    public interface ITransferQueue
    {
        IReadOnlyList<QueueItem> Get(int userId);
        bool Add(int userId, QueueItem item);
        void Remove(int userId, Udi udi, string culture);
        bool IsEmpty(int userId);
        void Clear(int userId);
    }
}
