// Stand-in for SignalR (the host's real-time messaging): the transports of this host. The host answers each
// request once, so long polling is the one transport it offers.
using System;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR.Transports
{
    public class TransportManager : ITransportManager
    {
        public ITransport GetTransport(HostContext hostContext)
        {
            var name = HttpUtility.ParseQueryString(hostContext.Request.Uri.Query)["transport"];
            return SupportsTransport(name) ? new LongPollingTransport(hostContext) : null;
        }

        public bool SupportsTransport(string transportName)
        {
            return string.Equals(transportName, "longPolling", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Answers a connect at once, and a poll with the messages queued for the connection, waiting a while for
    /// the first one.
    /// </summary>
    public class LongPollingTransport : ITransport
    {
        private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(10);
        private readonly HostContext _context;

        public LongPollingTransport(HostContext context) => _context = context;

        public async Task ProcessRequest(Connection connection)
        {
            var connecting = _context.Request.Path.ToString().EndsWith("/connect", StringComparison.OrdinalIgnoreCase);
            var (cursor, messages) = await connection.ReceiveAsync(connecting ? TimeSpan.Zero : PollTimeout);
            EndpointResponse.WriteJson(_context.Context, 200, connecting
                ? (object) new { C = cursor.ToString(), S = 1, M = messages }
                : new { C = cursor.ToString(), M = messages });
        }
    }
}
