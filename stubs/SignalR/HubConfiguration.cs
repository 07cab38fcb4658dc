// Stand-in for SignalR (the host's real-time messaging): the configuration of a hub endpoint.
namespace Microsoft.AspNet.SignalR
{
    public class HubConfiguration
    {
        /// <summary>
        /// The resolver of the endpoint's connection manager and transport manager; the global one by default.
        /// </summary>
        public IDependencyResolver Resolver { get; set; } = GlobalHost.DependencyResolver;
    }
}
