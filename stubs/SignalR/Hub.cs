// Stand-in for SignalR (the host's real-time messaging): the base classes of the add-on's hubs.
namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// A hub that clients connect to; its name is the class name. Clients are reached through the hub's context
    /// (<see cref="GlobalHost.ConnectionManager"/>).
    /// </summary>
    public abstract class Hub
    {
    }

    /// <summary>
    /// A hub whose client methods are those of <typeparamref name="T"/>.
    /// </summary>
    public abstract class Hub<T> : Hub where T : class
    {
    }
}
