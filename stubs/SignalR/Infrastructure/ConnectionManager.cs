// Stand-in for SignalR (the host's real-time messaging): holds the clients connected to the hubs and delivers the
// calls that server code makes on them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    /// <summary>
    /// Keeps each connected client in memory by its id and queues every client call made through a
    /// hub context for the connections to that hub. The hub name here is always the class name,
    /// whereas SignalR also honours a HubName attribute.
    /// </summary>
    public class ConnectionManager : IConnectionManager
    {
        private readonly ConcurrentDictionary<string, Connection> _connections = new ConcurrentDictionary<string, Connection>();

        public IHubContext GetHubContext<T>() where T : Hub
        {
            return new HubContext(new HubConnectionContext<object>(new DynamicClients(this, typeof(T).Name)));
        }

        public IHubContext<TClient> GetHubContext<T, TClient>() where T : Hub where TClient : class
        {
            var hubName = typeof(T).Name;
            var proxy = (TClient) new ClientProxy(typeof(TClient), (method, args) => Send(hubName, method, args)).GetTransparentProxy();
            return new HubContext<TClient>(new HubConnectionContext<TClient>(proxy));
        }

        /// <summary>
        /// Queues the call of client method <paramref name="method"/> for every connection to the hub.
        /// </summary>
        internal void Send(string hubName, string method, object[] args)
        {
            foreach (var connection in _connections.Values.Where(x => x.Hubs.Contains(hubName, StringComparer.OrdinalIgnoreCase)))
                connection.Enqueue(new HubMessage { H = hubName, M = method, A = args });
        }

        internal Connection Connect(IEnumerable<string> hubNames)
        {
            var connection = new Connection(Guid.NewGuid().ToString(), hubNames.ToArray());
            _connections[connection.Id] = connection;
            return connection;
        }

        internal Connection Get(string connectionId)
        {
            return connectionId != null && _connections.TryGetValue(connectionId, out var connection) ? connection : null;
        }

        internal void Disconnect(string connectionId)
        {
            if (connectionId != null && _connections.TryRemove(connectionId, out var connection))
                connection.Close();
        }

        /// <summary>
        /// A call of a client method, as the client script reads it.
        /// </summary>
        internal class HubMessage
        {
            public string H { get; set; }
            public string M { get; set; }
            public object[] A { get; set; }
        }

        private class HubContext : IHubContext
        {
            public HubContext(IHubConnectionContext<dynamic> clients) => Clients = clients;

            public IHubConnectionContext<dynamic> Clients { get; }
        }

        private class HubContext<T> : IHubContext<T>
        {
            public HubContext(IHubConnectionContext<T> clients) => Clients = clients;

            public IHubConnectionContext<T> Clients { get; }
        }

        private class HubConnectionContext<T> : IHubConnectionContext<T>
        {
            public HubConnectionContext(T all) => All = all;

            public T All { get; }
        }
    }
}
