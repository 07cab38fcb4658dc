// Stand-in for SignalR (the host's real-time messaging): the context through which server code calls a hub's clients.
using Microsoft.AspNet.SignalR.Hubs;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// The clients of a hub; a call on <c>Clients.All</c> names the client method dynamically.
    /// </summary>
    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }
    }

    /// <summary>
    /// The clients of a hub whose client methods are those of <typeparamref name="T"/>.
    /// </summary>
    public interface IHubContext<T>
    {
        IHubConnectionContext<T> Clients { get; }
    }
}
