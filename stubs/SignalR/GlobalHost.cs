// Stand-in for SignalR (the host's real-time messaging): the process-wide resolver and connection manager.
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        private static readonly IDependencyResolver Resolver = new DefaultDependencyResolver();

        /// <summary>
        /// The resolver that holds the connection manager and the transport manager.
        /// </summary>
        public static IDependencyResolver DependencyResolver => Resolver;

        /// <summary>
        /// Gives the contexts through which server code calls the clients of a hub.
        /// </summary>
        public static IConnectionManager ConnectionManager => (IConnectionManager) Resolver.GetService(typeof(IConnectionManager));
    }
}
