// Stand-in for SignalR (the host's real-time messaging): the transports that carry messages to the clients.
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Transports
{
    /// <summary>
    /// Carries the messages of a connection to its client over one request.
    /// </summary>
    public interface ITransport
    {
        Task ProcessRequest(Connection connection);
    }

    public interface ITransportManager
    {
        /// <summary>
        /// The transport that serves the request, as named by its "transport" query parameter.
        /// </summary>
        ITransport GetTransport(HostContext hostContext);

        bool SupportsTransport(string transportName);
    }
}
