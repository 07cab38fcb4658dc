// Stand-in for SignalR (the host's real-time messaging): gives server code the contexts of hubs.
namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IConnectionManager
    {
        /// <summary>
        /// The context of hub <typeparamref name="T"/>, whose client methods are called dynamically.
        /// </summary>
        IHubContext GetHubContext<T>() where T : Hub;

        /// <summary>
        /// The context of hub <typeparamref name="T"/>, whose client methods are those of <typeparamref name="TClient"/>.
        /// </summary>
        IHubContext<TClient> GetHubContext<T, TClient>() where T : Hub where TClient : class;
    }
}
