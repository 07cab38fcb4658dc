// Stand-in host launcher: serves a site folder on 127.0.0.1 through the ASP.NET runtime.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Hosting;
using Mono.Unix;
using Mono.Unix.Native;

namespace Umbraco.Host
{
    /// <summary>
    /// <c>Host.exe --site &lt;folder&gt; --port &lt;port&gt;</c>: creates the ASP.NET application domain of the
    /// site (Host.exe must also be in the site's bin, where that domain loads it from) and feeds it the requests of
    /// an HttpListener bound to 127.0.0.1.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string site = null;
            var port = 0;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--site") site = args[i + 1];
                else if (args[i] == "--port") int.TryParse(args[i + 1], out port);
            }

            if (site == null || port <= 0)
            {
                Console.Error.WriteLine("Usage: Host.exe --site <folder> --port <port>");
                return 2;
            }

            site = Path.GetFullPath(site);
            if (!File.Exists(Path.Combine(site, "bin", "Host.exe")))
            {
                Console.Error.WriteLine($"Host.exe must be in {Path.Combine(site, "bin")} (the site's domain loads it from there).");
                return 2;
            }

            // the site's domain gets its folder with a trailing separator as its base directory, as ASP.NET gives it
            var appBase = site.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // the site's first request is the primer, before the listener takes any
            SiteHost StartDomain(string end)
            {
                var created = (SiteHost) ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", appBase);
                created.Prime(port, end);
                return created;
            }

            SiteHost host;
            EventWaitHandle end;
            using (var listener = new Listener(StartDomain, port))
            {
                listener.Start();
                Console.WriteLine($"Serving {site} on http://127.0.0.1:{port}/");
                StartSite(port);
                // runs until SIGINT or SIGTERM
                UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
                Console.WriteLine("Stopping.");
                host = listener.Host;
                end = listener.End;
            }

            host.Stop();
            // wait for the application end of the site, and the unloading of its domain
            if (end.WaitOne(TimeSpan.FromSeconds(30)))
            {
                Thread.Sleep(1000);
                Console.WriteLine("Stopped.");
            }

            return 0;
        }

        /// <summary>
        /// Starts the site with a first request (its application start runs then), through the listener.
        /// </summary>
        private static void StartSite(int port)
        {
            var request = (HttpWebRequest) WebRequest.Create($"http://127.0.0.1:{port}/");
            request.Timeout = 10 * 60 * 1000;
            try
            {
                using (var response = (HttpWebResponse) request.GetResponse())
                    Console.WriteLine("Site started.");
            }
            catch (WebException e) when (e.Response is HttpWebResponse response && (int) response.StatusCode < 500)
            {
                Console.WriteLine("Site started.");
            }
            catch (WebException e)
            {
                var body = e.Response == null ? e.Message : new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                Console.Error.WriteLine("The site failed to start:\n" + body);
            }
        }
    }
}
