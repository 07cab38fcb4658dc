// Stand-in for the cloud portal: approves users of a site and tells their access level, from a users file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace Umbraco.Cloud.Portal
{
    /// <summary>
    /// <c>CloudPortal.exe --port &lt;port&gt; [--users &lt;file&gt;]</c>: serves on 127.0.0.1 the portal's
    /// <c>POST api/WebsiteAccess/PostEnvironmentApproval/</c> (form siteId, username, password: 200 when the users file
    /// holds that user of the site with that password, else 401) and <c>POST api/WebsiteAccess/PostEnvironmentAccessLevel/</c>
    /// (form siteId, username: 200 with the user's access level, else 404). The users file (default: users.txt beside
    /// the exe) is read on every request.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Main reads its flags in pairs and hands each request to Answer on the thread pool.
        /// Answer matches the form to the first users-file line of exactly four
        /// whitespace-separated fields (site id, user name in any case, password, access level),
        /// skipping blank and # lines and matching a missing siteId as "-"; a non-POST request gets
        /// 405 and a failure gets 500.
        /// </summary>
        public static int Main(string[] args)
        {
            var port = 0;
            var users = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") int.TryParse(args[i + 1], out port);
                else if (args[i] == "--users") users = Path.GetFullPath(args[i + 1]);
            }

            if (port <= 0)
            {
                Console.Error.WriteLine("Usage: CloudPortal.exe --port <port> [--users <file>]");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Cloud portal stand-in on http://127.0.0.1:{port}/ with the users of {users}");
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context, users));
            }

            return 0;
        }

        private static void Answer(HttpListenerContext context, string users)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                string form;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    form = reader.ReadToEnd();
                var fields = HttpUtility.ParseQueryString(form);
                var siteId = string.IsNullOrEmpty(fields["siteId"]) ? "-" : fields["siteId"];
                var user = File.ReadAllLines(users)
                    .Where(x => x.Trim().Length > 0 && x.TrimStart().StartsWith("#") == false)
                    .Select(x => x.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    .FirstOrDefault(x => x.Length == 4 && x[0] == siteId && string.Equals(x[1], fields["username"], StringComparison.OrdinalIgnoreCase));

                string answer = null;
                if (context.Request.HttpMethod != "POST")
                    response.StatusCode = 405;
                else if (path == "/api/websiteaccess/postenvironmentapproval")
                    response.StatusCode = user != null && user[2] == fields["password"] ? 200 : 401;
                else if (path == "/api/websiteaccess/postenvironmentaccesslevel")
                {
                    response.StatusCode = user != null ? 200 : 404;
                    answer = user?[3];
                }
                else
                    response.StatusCode = 404;

                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} site {siteId} user {fields["username"]}: {response.StatusCode}");
                if (answer != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(answer);
                    response.ContentType = "text/plain; charset=utf-8";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }
}
