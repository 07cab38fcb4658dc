using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

// every test class starts sites of its own: one at a time keeps the machine's load and the timings plain
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// A copy of the assembled site, started by the stand-in host's launcher on a free port of 127.0.0.1.
    /// </summary>
    public sealed class Site : IDisposable
    {
        public const string UserName = "admin@example.org";
        public const string Password = "test-password-1";

        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public Site()
            : this(false)
        { }

        /// <param name="cloud">The cloud site (all four parts), else the on-premises site.</param>
        /// <param name="settings">Elements added to the add-on's settings; a deploy element among them stands in place of the empty one.</param>
        /// <param name="liveUrl">When given, the url of the live environment: the on-premises site is then a local environment that lists only it.</param>
        /// <param name="environment">Environment variables of the site's process.</param>
        /// <param name="appSettings">Pairs of keys and values set in web.config's appSettings.</param>
        internal Site(bool cloud, string liveUrl = null, string settings = null, IDictionary<string, string> environment = null, params string[] appSettings)
        {
            var built = Built(cloud ? "CloudSiteFolder" : "SiteFolder");
            Folder = Path.Combine(Path.GetTempPath(), "deploy-test-" + Guid.NewGuid().ToString("N"));
            Copy(built, Folder);
            SetAppSettings(Path.Combine(Folder, "web.config"));
            for (var i = 0; i + 1 < appSettings.Length; i += 2)
                SetAppSetting(Path.Combine(Folder, "web.config"), appSettings[i], appSettings[i + 1]);

            Port = FreePort();

            if (settings != null)
            {
                var settingsFile = Path.Combine(Folder, "config", "UmbracoDeploy.Settings.config");
                File.WriteAllText(settingsFile, File.ReadAllText(settingsFile).Replace("<deploy />", settings.StartsWith("<deploy ") ? settings : "<deploy />" + settings));
            }

            if (liveUrl != null && cloud == false)
            {
                File.WriteAllText(Path.Combine(Folder, "config", "UmbracoDeploy.config"),
                    "<environments xmlns=\"urn:umbracodeploy-environments\">" +
                    $"<environment id=\"{Guid.NewGuid()}\" name=\"Live\" type=\"live\">{liveUrl}</environment></environments>");
            }

            if (cloud)
            {
                // as site/start.sh does: the environment's url, and the project's git repository; the live environment's url
                var environments = Path.Combine(Folder, "config", "UmbracoDeploy.config");
                File.WriteAllText(environments, File.ReadAllText(environments).Replace("CLOUD_PORT", Port.ToString()).Replace("http://127.0.0.1:8080", liveUrl ?? "http://127.0.0.1:8080"));
                Process.Start(new ProcessStartInfo("git", $"init -q \"{Folder}\"") { UseShellExecute = false }).WaitForExit();
            }

            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, "bin", "Host.exe")}\" --site \"{Folder}\" --port {Port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var variable in environment ?? new Dictionary<string, string>())
                start.EnvironmentVariables[variable.Key] = variable.Value;
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(60) };
            WaitForListener(_process, Port, () => Output);
            // the first request answers once the site has booted
            Client.GetAsync("").Wait();

            // a new cloud site reads its artifact files once its disk service has started ("deploy-on-start" becomes a deploy
            // marker, then the progress marker of the read): an operation of the test would overlap that read
            var data = Path.Combine(Folder, "data");
            for (int idle = 0, i = 0; idle < 3 && i < 600 && File.Exists(Path.Combine(data, "deploy-on-start")); i++)
            {
                idle = File.Exists(Path.Combine(data, "deploy")) || File.Exists(Path.Combine(data, "deploy-progress")) ? 0 : idle + 1;
                Thread.Sleep(100);
            }
        }

        public string Folder { get; }

        public int Port { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// What the launcher printed, and the host's log.
        /// </summary>
        public string Output
        {
            get
            {
                var log = Path.Combine(Folder, "App_Data", "Logs", "host.txt");
                lock (_output)
                    return _output + (File.Exists(log) ? File.ReadAllText(log) : "");
            }
        }

        /// <summary>
        /// The site's database: the cloud site's is the SQL CE file that its connection string names, which the
        /// stand-in host opens with SQLite.
        /// </summary>
        public string DatabasePath => File.Exists(Path.Combine(Folder, "App_Data", "Umbraco.sdf"))
            ? Path.Combine(Folder, "App_Data", "Umbraco.sdf")
            : Path.Combine(Folder, "App_Data", "Umbraco.sqlite.db");

        /// <summary>
        /// A request signed in as the site's back-office user.
        /// </summary>
        public HttpRequestMessage SignedIn(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password)));
            return request;
        }

        /// <summary>
        /// Writes the operation's marker through the management dashboard and waits until the disk service has run it.
        /// </summary>
        public async Task RunOperation(string operation)
        {
            var complete = Path.Combine(Folder, "data", "deploy-complete");
            File.Delete(complete);
            var answer = await Client.SendAsync(Operation(operation));
            Assert.True(answer.IsSuccessStatusCode, await answer.Content.ReadAsStringAsync() + Output);

            var until = DateTime.UtcNow.AddSeconds(60);
            while (!File.Exists(complete))
            {
                var failed = Path.Combine(Folder, "data", "deploy-failed");
                Assert.False(File.Exists(failed), File.Exists(failed) ? File.ReadAllText(failed) : null);
                Assert.True(DateTime.UtcNow < until, "The operation " + operation + " did not complete." + Output);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Sends the request, and gives the JSON of its answer, which must be a success.
        /// </summary>
        public async Task<JToken> Json(HttpRequestMessage request)
        {
            HttpResponseMessage answer;
            try
            {
                answer = await Client.SendAsync(request);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                // no answer: what the site printed tells why
                throw new HttpRequestException(e.Message + Output, e);
            }

            var body = await answer.Content.ReadAsStringAsync();
            Assert.True(answer.IsSuccessStatusCode, body + Output);
            return JToken.Parse(body);
        }

        /// <summary>
        /// Puts artifacts into the site's revision folder, named by their udis.
        /// </summary>
        public void Write(params string[] artifacts)
        {
            foreach (var artifact in artifacts)
            {
                var udi = Regex.Match(artifact, "\"Udi\":\\s*\"umb://([^/]+)/([^\"]+)\"").Groups;
                File.WriteAllText(Path.Combine(Folder, "data", "revision", udi[1].Value + "__" + udi[2].Value + ".uda"), artifact);
            }
        }

        /// <summary>
        /// Puts artifacts into the site's revision folder and imports them.
        /// </summary>
        public async Task Import(params string[] artifacts)
        {
            Write(artifacts);
            await RunOperation("deploy");
        }

        /// <summary>
        /// The management dashboard's request to run an operation.
        /// </summary>
        public HttpRequestMessage Operation(string operation)
        {
            var request = SignedIn(HttpMethod.Post, "umbraco/backoffice/api/DeployManagementDashboard/TriggerOperation");
            request.Content = new StringContent("{\"operation\":\"" + operation + "\"}", Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// The first value that the query gives; its values stand in it as parameters @0, @1, ...
        /// </summary>
        public object Scalar(string sql, params object[] args)
        {
            using (var connection = new SqliteConnection($"Data Source={DatabasePath};Version=3;BinaryGUID=False"))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    for (var i = 0; i < args.Length; i++)
                        command.Parameters.AddWithValue("@" + i, args[i]);
                    return command.ExecuteScalar();
                }
            }
        }

        public void Dispose()
        {
            Client.Dispose();
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
                // it has exited
            }
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
                // left for the system to clean
            }
        }

        /// <summary>
        /// The folder (or file) that the test project's build names under this key.
        /// </summary>
        internal static string Built(string key) => typeof(Site).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == key).Value;

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits until the started process listens on the port.
        /// </summary>
        internal static void WaitForListener(Process process, int port, Func<string> output)
        {
            var until = DateTime.UtcNow.AddMinutes(3);
            while (true)
            {
                if (process.HasExited)
                    throw new InvalidOperationException("The process stopped: " + output());
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (DateTime.UtcNow < until)
                {
                    Thread.Sleep(250);
                }
            }
        }

        private static void SetAppSettings(string webConfig)
        {
            SetAppSetting(webConfig, "umbracoInstallUserName", UserName);
            SetAppSetting(webConfig, "umbracoInstallUserEmail", UserName);
            SetAppSetting(webConfig, "umbracoInstallUserPassword", Password);
        }

        private static void SetAppSetting(string webConfig, string key, string value)
        {
            var doc = XDocument.Load(webConfig);
            var settings = doc.Root.Element("appSettings");
            var add = settings.Elements("add").FirstOrDefault(x => (string) x.Attribute("key") == key);
            if (add == null)
                settings.Add(add = new XElement("add", new XAttribute("key", key)));
            add.SetAttributeValue("value", value);
            doc.Save(webConfig);
        }

        private static void Copy(string from, string to)
        {
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to), true);
        }
    }
}
