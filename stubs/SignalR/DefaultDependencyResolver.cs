// Stand-in for SignalR (the host's real-time messaging): the default resolver, with the connection manager and
// the transport manager registered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.AspNet.SignalR.Transports;

namespace Microsoft.AspNet.SignalR
{
    public class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly ConcurrentDictionary<Type, IList<Func<object>>> _activators = new ConcurrentDictionary<Type, IList<Func<object>>>();

        /// <summary>
        /// SignalR's resolver also registers its message bus, serializer, hub and trace services;
        /// this stub registers only these two managers, so GetService gives null for the others.
        /// </summary>
        public DefaultDependencyResolver()
        {
            var connectionManager = new ConnectionManager();
            var transportManager = new TransportManager();
            Register(typeof(IConnectionManager), () => connectionManager);
            Register(typeof(ITransportManager), () => transportManager);
        }

        /// <summary>
        /// The last registered activator of the type, or null.
        /// </summary>
        public virtual object GetService(Type serviceType)
        {
            return _activators.TryGetValue(serviceType, out var activators) && activators.Count > 0
                ? activators[activators.Count - 1]()
                : null;
        }

        public virtual IEnumerable<object> GetServices(Type serviceType)
        {
            return _activators.TryGetValue(serviceType, out var activators)
                ? activators.Select(x => x()).ToList()
                : null;
        }

        public virtual void Register(Type serviceType, Func<object> activator)
        {
            _activators[serviceType] = new List<Func<object>> { activator };
        }

        public virtual void Register(Type serviceType, IEnumerable<Func<object>> activators)
        {
            _activators[serviceType] = activators.ToList();
        }

        public void Dispose()
        {
            _activators.Clear();
        }
    }
}
