// Stand-in for OWIN security (the host's middleware pipeline): turns a received access token into a ticket.
using System;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Infrastructure
{
    public class AuthenticationTokenProvider
    {
        /// <summary>
        /// Called with the received token; sets the ticket when the token is good.
        /// </summary>
        public Action<AuthenticationTokenReceiveContext> OnReceive { get; set; }

        public virtual Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            OnReceive?.Invoke(context);
            return Task.FromResult(0);
        }
    }

    public class AuthenticationTokenReceiveContext
    {
        public AuthenticationTokenReceiveContext(IOwinContext context, string token)
        {
            OwinContext = context;
            Token = token;
        }

        public IOwinContext OwinContext { get; }

        public IOwinRequest Request => OwinContext.Request;

        public string Token { get; }

        public AuthenticationTicket Ticket { get; private set; }

        public void SetTicket(AuthenticationTicket ticket) => Ticket = ticket;
    }
}
