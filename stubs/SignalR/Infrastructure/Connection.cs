// Stand-in for SignalR (the host's real-time messaging): one connected client and the calls queued for it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public class Connection
    {
        private readonly ConcurrentQueue<object> _messages = new ConcurrentQueue<object>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private long _cursor;

        internal Connection(string id, string[] hubs)
        {
            Id = id;
            Hubs = hubs;
        }

        public string Id { get; }

        /// <summary>
        /// The names of the hubs that the client connected to.
        /// </summary>
        public IReadOnlyList<string> Hubs { get; }

        internal bool Closed { get; private set; }

        internal void Enqueue(object message)
        {
            _messages.Enqueue(message);
            _signal.Release();
        }

        internal void Close()
        {
            Closed = true;
            _signal.Release();
        }

        /// <summary>
        /// Waits up to <paramref name="timeout"/> for a message, then takes every queued message.
        /// </summary>
        internal async Task<(long Cursor, List<object> Messages)> ReceiveAsync(TimeSpan timeout)
        {
            if (_messages.IsEmpty && !Closed)
                await _signal.WaitAsync(timeout).ConfigureAwait(false);

            var messages = new List<object>();
            while (_messages.TryDequeue(out var message))
                messages.Add(message);
            return (Interlocked.Add(ref _cursor, messages.Count), messages);
        }
    }
}
