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
        private readonly SiteHost _host;
        private readonly HttpListener _listener = new HttpListener();

        public Listener(SiteHost host, int port)
        {
            _host = host;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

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

                var result = _host.ProcessRequest(data);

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
    }
}
