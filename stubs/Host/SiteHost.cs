// Stand-in host launcher: the object that lives in the site's ASP.NET domain and runs its requests.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Umbraco.Host
{
    [Serializable]
    public class RequestData
    {
        public string Method;
        public string RawUrl;
        public string Protocol;
        public string[] HeaderNames;
        public string[] HeaderValues;
        public byte[] Body;
        public string RemoteAddress;
        public int RemotePort;
        public string LocalAddress;
        public int LocalPort;
    }

    [Serializable]
    public class ResponseData
    {
        public int Status;
        public string StatusDescription;
        public string[] HeaderNames;
        public string[] HeaderValues;
        public byte[] Body;
    }

    /// <summary>
    /// Runs requests in the site's domain through <see cref="HttpRuntime.ProcessRequest"/>. When the runtime ends
    /// the domain (the site's web.config or bin changed), the requests in progress finish first, and later ones are
    /// turned back to the launcher, which starts the site again for them.
    /// </summary>
    public class SiteHost : MarshalByRefObject
    {
        // Mono's runtime tells by this internal property that it has begun to end the domain
        private static readonly PropertyInfo DomainUnloading = typeof(HttpRuntime).GetProperty("DomainUnloading", BindingFlags.NonPublic | BindingFlags.Static);
        private int _inProgress;
        private volatile bool _unloading;

        public SiteHost()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                _unloading = true;
                for (var i = 0; i < 600 && Volatile.Read(ref _inProgress) > 0; i++)
                    Thread.Sleep(100);
            };
        }

        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Sends the site's first request and does not wait for it: on this Mono the first request given to the
        /// runtime of a new domain never ends, and the requests after it are served.
        /// </summary>
        public void Prime(int port)
        {
            HttpRuntime.ProcessRequest(new WorkerRequest(new RequestData
            {
                Method = "HEAD",
                RawUrl = "/",
                Protocol = "HTTP/1.1",
                HeaderNames = new string[0],
                HeaderValues = new string[0],
                Body = new byte[0],
                RemoteAddress = "127.0.0.1",
                LocalAddress = "127.0.0.1",
                LocalPort = port
            }));
        }

        /// <summary>
        /// Runs the request; null when the domain is ending.
        /// </summary>
        public ResponseData ProcessRequest(RequestData request)
        {
            Interlocked.Increment(ref _inProgress);
            try
            {
                if (_unloading || (bool) DomainUnloading.GetValue(null))
                    return null;
                var workerRequest = new WorkerRequest(request);
                HttpRuntime.ProcessRequest(workerRequest);
                return workerRequest.WaitForResponse();
            }
            finally
            {
                Interlocked.Decrement(ref _inProgress);
            }
        }

        /// <summary>
        /// Ends the site: its application end runs, then the domain unloads.
        /// </summary>
        public void Stop()
        {
            HttpRuntime.UnloadAppDomain();
        }

        /// <summary>
        /// Answers while the site's domain is loaded.
        /// </summary>
        public bool IsAlive() => true;
    }
}
