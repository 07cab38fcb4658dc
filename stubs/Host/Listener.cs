// Stand-in host launcher: takes the requests of an HttpListener and answers them through the site's domain.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace Umbraco.Host
{
    internal sealed class Listener : IDisposable
    {
        private readonly Func<SiteHost> _startSite;
        private readonly object _restartLock = new object();
        private readonly HttpListener _listener = new HttpListener();

        /// <param name="startSite">Creates the site's domain and primes it: at the start, and again when the domain
        /// has unloaded (the runtime unloads it when the site's web.config or bin changes).</param>
        public Listener(Func<SiteHost> startSite, int port)
        {
            _startSite = startSite;
            Host = startSite();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// The site's current domain.
        /// </summary>
        public SiteHost Host { get; private set; }

        public void Start()
        {
            _listener.Start();
            new Thread(Run) { IsBackground = true, Name = "Listener" }.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }

        private void Run()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var data = new RequestData
                {
                    Method = request.HttpMethod,
                    RawUrl = request.RawUrl,
                    Protocol = "HTTP/" + request.ProtocolVersion,
                    HeaderNames = request.Headers.AllKeys,
                    HeaderValues = request.Headers.AllKeys.Select(x => request.Headers[x]).ToArray(),
                    Body = body.ToArray(),
                    RemoteAddress = request.RemoteEndPoint?.Address.ToString() ?? "127.0.0.1",
                    RemotePort = request.RemoteEndPoint?.Port ?? 0,
                    LocalAddress = request.LocalEndPoint?.Address.ToString() ?? "127.0.0.1",
                    LocalPort = request.LocalEndPoint?.Port ?? 0
                };

                var host = Host;
                ResponseData result;
                try
                {
                    // null: the domain is ending, and the request is for the next one
                    result = host.ProcessRequest(data) ?? Restart(host).ProcessRequest(data);
                }
                catch (AppDomainUnloadedException) when (request.HttpMethod == "GET" || request.HttpMethod == "HEAD")
                {
                    result = Restart(host).ProcessRequest(data);
                }

                var response = context.Response;
                response.StatusCode = result.Status;
                if (!string.IsNullOrEmpty(result.StatusDescription))
                    response.StatusDescription = result.StatusDescription;
                for (var i = 0; i < result.HeaderNames.Length; i++)
                {
                    var name = result.HeaderNames[i];
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase))
                        continue;
                    response.AddHeader(name, result.HeaderValues[i]);
                }

                response.ContentLength64 = result.Body.Length;
                response.OutputStream.Write(result.Body, 0, result.Body.Length);
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Request failed: " + e);
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // the connection is gone
                }
            }
        }

        /// <summary>
        /// Once the old domain has unloaded, starts the site again in a new one, once for all the requests that found
        /// the old one ending.
        /// </summary>
        private SiteHost Restart(SiteHost ending)
        {
            lock (_restartLock)
            {
                if (Host == ending)
                {
                    for (var i = 0; i < 600 && IsAlive(ending); i++)
                        Thread.Sleep(100);
                    Console.WriteLine("The site's domain has unloaded: starting the site again.");
                    Host = _startSite();
                }
                return Host;
            }
        }

        private static bool IsAlive(SiteHost host)
        {
            try
            {
                return host.IsAlive();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
