// Stand-in host launcher: the object that lives in the site's ASP.NET domain and runs its requests.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Configuration;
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
    /// <remarks>
    /// Mono's runtime ends the domain as soon as web.config changes, while requests are still in progress, and once
    /// the domain unloads their remaining work no longer runs. So the launcher watches web.config itself, in place of
    /// the runtime: it ends the domain once the requests in progress are answered.
    /// </remarks>
    public class SiteHost : MarshalByRefObject
    {
        // Mono's runtime tells by this internal property that it has begun to end the domain
        private static readonly PropertyInfo DomainUnloading = typeof(HttpRuntime).GetProperty("DomainUnloading", BindingFlags.NonPublic | BindingFlags.Static);
        // while set, Mono's runtime does not end the domain for a change to web.config
        private static readonly MethodInfo SuppressAppReload = typeof(WebConfigurationManager).GetMethod("SuppressAppReload", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly FileSystemWatcher _webConfig;
        private int _inProgress;
        private volatile bool _unloading;
        private EventWaitHandle _end;

        public SiteHost()
        {
            SuppressAppReload.Invoke(null, new object[] { true });
            _webConfig = new FileSystemWatcher(HttpRuntime.AppDomainAppPath, "web.config");
            _webConfig.Changed += (sender, e) => EndWhenAnswered();
            _webConfig.Created += (sender, e) => EndWhenAnswered();
            _webConfig.Deleted += (sender, e) => EndWhenAnswered();
            _webConfig.Renamed += (sender, e) => EndWhenAnswered();
            _webConfig.EnableRaisingEvents = true;

            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                _unloading = true;
                for (var i = 0; i < 600 && Volatile.Read(ref _inProgress) > 0; i++)
                    Thread.Sleep(100);
                _end?.Set();
            };
        }

        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Sends the site's first request and does not wait for it: on this Mono the first request given to the
        /// runtime of a new domain never ends, and the requests after it are served.
        /// </summary>
        /// <param name="port">The listener's port.</param>
        /// <param name="end">The name of the event that the domain sets when it unloads, once the requests in
        /// progress are answered: a domain that unloads can no longer call the launcher's.</param>
        public void Prime(int port, string end)
        {
            _end = EventWaitHandle.OpenExisting(end);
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
        /// Runs the request; null when the domain is ending. The request stays in progress until the launcher
        /// calls <see cref="Release"/>, so that the domain does not unload while the answer crosses to the launcher.
        /// </summary>
        public ResponseData ProcessRequest(RequestData request)
        {
            Interlocked.Increment(ref _inProgress);
            if (_unloading || (bool) DomainUnloading.GetValue(null))
                return null;
            var workerRequest = new WorkerRequest(request);
            HttpRuntime.ProcessRequest(workerRequest);
            return workerRequest.WaitForResponse();
        }

        /// <summary>
        /// Ends a request that <see cref="ProcessRequest"/> began.
        /// </summary>
        public void Release()
        {
            Interlocked.Decrement(ref _inProgress);
        }

        /// <summary>
        /// Turns later requests back to the launcher, and ends the site once the requests in progress are answered.
        /// </summary>
        private void EndWhenAnswered()
        {
            lock (_webConfig)
            {
                if (_unloading)
                    return;
                _unloading = true;
            }

            _webConfig.EnableRaisingEvents = false;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                for (var i = 0; i < 600 && Volatile.Read(ref _inProgress) > 0; i++)
                    Thread.Sleep(100);
                HttpRuntime.UnloadAppDomain();
            });
        }

        /// <summary>
        /// Ends the site: its application end runs, then the domain unloads.
        /// </summary>
        public void Stop()
        {
            HttpRuntime.UnloadAppDomain();
        }
    }
}
