// Stand-in for SignalR (the host's real-time messaging): the hub endpoint that the add-on maps on the OWIN
// pipeline. It speaks the client's protocol: negotiate, connect/poll, start, ping, abort and send.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.AspNet.SignalR.Transports;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;

namespace Owin
{
    /// <summary>
    /// Serves the hub protocol from one OWIN middleware. Negotiate checks and registers a
    /// connection, the other actions look that connection up by its token, and long polling carries
    /// the queued client calls.
    /// </summary>
    public static class OwinExtensions
    {
        /// <summary>
        /// Answers every request of this branch as a hub endpoint that uses the configuration's resolver.
        /// </summary>
        public static IAppBuilder RunSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            var resolver = (configuration ?? new HubConfiguration()).Resolver ?? GlobalHost.DependencyResolver;
            return builder.Use(new Func<IOwinContext, Func<Task>, Task>((context, next) => EndpointResponse.ProcessRequest(context, resolver)));
        }
    }
}

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    internal static class EndpointResponse
    {
        public static async Task ProcessRequest(IOwinContext context, IDependencyResolver resolver)
        {
            var connectionManager = (ConnectionManager) resolver.GetService(typeof(IConnectionManager));
            var transportManager = (ITransportManager) resolver.GetService(typeof(ITransportManager));
            var query = HttpUtility.ParseQueryString(context.Request.Uri.Query);
            var action = context.Request.Path.ToString().TrimEnd('/');
            action = action.Substring(action.LastIndexOf('/') + 1).ToLowerInvariant();

            if (action == "negotiate")
            {
                var hubNames = JArray.Parse(query["connectionData"] ?? "[]").Select(x => (string) x["name"]).ToArray();
                foreach (var hubName in hubNames)
                {
                    var hubType = FindHub(hubName);
                    if (hubType == null)
                    {
                        WriteJson(context, 400, $"'{hubName}' Hub could not be resolved.");
                        return;
                    }

                    // Authorization is checked only here at negotiate, and any refusal gives 403,
                    // whereas SignalR checks it on every request and answers 401 to a user who is
                    // not authenticated.
                    var authorizers = hubType.GetCustomAttributes(typeof(AuthorizeAttribute), true).Cast<AuthorizeAttribute>();
                    if (authorizers.Any(x => x.AuthorizeHubConnection(context.Request.User) == false))
                    {
                        WriteJson(context, 403, "Forbidden");
                        return;
                    }
                }

                // The connection token is the bare connection id, whereas SignalR protects the
                // token it hands out.
                var connection = connectionManager.Connect(hubNames.Select(x => FindHub(x).Name));
                WriteJson(context, 200, new
                {
                    Url = context.Request.PathBase.ToString(),
                    ConnectionToken = connection.Id,
                    ConnectionId = connection.Id,
                    KeepAliveTimeout = 20.0,
                    DisconnectTimeout = 30.0,
                    ConnectionTimeout = 110.0,
                    TryWebSockets = false,
                    ProtocolVersion = "1.5",
                    TransportConnectTimeout = 5.0,
                    LongPollDelay = 0.0
                });
                return;
            }

            if (action == "ping")
            {
                WriteJson(context, 200, new { Response = "pong" });
                return;
            }

            if (!transportManager.SupportsTransport(query["transport"]))
            {
                WriteJson(context, 400, "Protocol error: Unknown transport.");
                return;
            }

            var current = connectionManager.Get(query["connectionToken"]);
            if (current == null)
            {
                WriteJson(context, 400, "The connection id is in the incorrect format.");
                return;
            }

            switch (action)
            {
                case "connect":
                case "reconnect":
                case "poll":
                    await transportManager.GetTransport(new HostContext(context)).ProcessRequest(current);
                    return;
                case "start":
                    WriteJson(context, 200, new { Response = "started" });
                    return;
                case "abort":
                    connectionManager.Disconnect(current.Id);
                    WriteJson(context, 200, new { });
                    return;
                case "send":
                    // the hubs of the add-on have no server methods
                    var form = (context as OwinContext)?.HttpContext.Request.Form["data"];
                    var invocation = form == null ? new JObject() : JObject.Parse(form);
                    WriteJson(context, 200, new { I = (string) invocation["I"], E = $"'{(string) invocation["M"]}' method could not be resolved on hub '{(string) invocation["H"]}'." });
                    return;
                default:
                    WriteJson(context, 400, "Protocol error: Unknown action.");
                    return;
            }
        }

        private static Type FindHub(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(x =>
                {
                    try { return x.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
                })
                .FirstOrDefault(x => typeof(Hub).IsAssignableFrom(x) && !x.IsAbstract && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static void WriteJson(IOwinContext context, int statusCode, object value)
        {
            context.Response.StatusCode = statusCode;
            if (!(context is OwinContext owinContext))
                return;
            var response = owinContext.HttpContext.Response;
            response.ContentType = "application/json";
            response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(value));
        }
    }
}
