// Stand-in for SignalR (the host's real-time messaging): the request that a transport serves.
using Microsoft.Owin;

namespace Microsoft.AspNet.SignalR.Hosting
{
    public class HostContext
    {
        public HostContext(IOwinContext context)
        {
            Request = context.Request;
            Response = context.Response;
            Context = context;
        }

        public IOwinRequest Request { get; }

        public IOwinResponse Response { get; }

        internal IOwinContext Context { get; }
    }
}
