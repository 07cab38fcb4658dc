// Stand-in for SignalR (the host's real-time messaging): the set of a hub's clients that a call goes to.
namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHubConnectionContext<T>
    {
        /// <summary>
        /// Every client connected to the hub.
        /// </summary>
        T All { get; }
    }
}
