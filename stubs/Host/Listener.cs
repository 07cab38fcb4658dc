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
        private readonly Func<string, SiteHost> _startSite;
        private readonly object _restartLock = new object();
        private readonly HttpListener _listener = new HttpListener();

        /// <param name="startSite">Creates the site's domain and primes it, with the name of the event that tells of
        /// the domain's end: at the start, and again when the domain has unloaded (the runtime unloads it when the
        /// site's web.config or bin changes).</param>
        public Listener(Func<string, SiteHost> startSite, int port)
        {
            _startSite = startSite;
            Host = StartSite();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// The site's current domain.
        /// </summary>
        public SiteHost Host { get; private set; }

        /// <summary>
        /// Told when the current domain unloads.
        /// </summary>
        public EventWaitHandle End { get; private set; }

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
                    // null: the domain is ending, and the request is for the next one; so is it when the domain has ended
                    result = (End.WaitOne(0) ? null : Process(host, data)) ?? Process(Restart(host), data);
                }
                catch (AppDomainUnloadedException) when (request.HttpMethod == "GET" || request.HttpMethod == "HEAD")
                {
                    result = Process(Restart(host), data);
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

        private static ResponseData Process(SiteHost host, RequestData data)
        {
            try
            {
                return host.ProcessRequest(data);
            }
            finally
            {
                try
                {
                    host.Release();
                }
                catch (AppDomainUnloadedException)
                {
                    // the domain is gone, and the request with it
                }
            }
        }

        /// <summary>
        /// Once the old domain unloads, starts the site again in a new one, once for all the requests that found the
        /// old one ending. Nothing calls into the old domain meanwhile: Mono's runtime crashed when a call reached a
        /// domain that it was freeing.
        /// </summary>
        private SiteHost Restart(SiteHost ending)
        {
            lock (_restartLock)
            {
                if (Host == ending)
                {
                    End.WaitOne(TimeSpan.FromMinutes(1));
                    // the runtime frees the domain after it has told of its end
                    Thread.Sleep(1000);
                    Console.WriteLine("The site's domain has unloaded: starting the site again.");
                    Host = StartSite();
                }
                return Host;
            }
        }

        private SiteHost StartSite()
        {
            var name = "site-end-" + Guid.NewGuid().ToString("N");
            End = new EventWaitHandle(false, EventResetMode.ManualReset, name);
            return _startSite(name);
        }
    }
}
