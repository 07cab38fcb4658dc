using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Umbraco.Deploy.Work;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    public class TransferTests
    {
        private const string Ui = "umbraco/backoffice/Deploy/Ui/";

        [Fact]
        public async Task Queued_deploy_moves_a_dictionary_item_and_a_stylesheet_to_the_live_environment()
        {
            using (var live = new Site())
            using (var development = new Site(true, liveUrl: $"http://127.0.0.1:{live.Port}"))
            {
                await StartAgainAsBackOfficeOnly(development);

                // the development environment holds a dictionary item (imported from disk) and a stylesheet
                await development.Import(Artifacts.Greeting);
                Directory.CreateDirectory(Path.Combine(development.Folder, "css"));
                File.WriteAllText(Path.Combine(development.Folder, "css", "site.css"), "body { color: teal; }");

                await Post(development, "AddToQueue", "{\"id\":\"1\",\"entityType\":\"dictionary-item\"}");
                await Post(development, "AddToQueue", "{\"id\":\"site.css\",\"entityType\":\"stylesheet\"}");
                var status = await Deploy(development, live);
                Assert.Contains("Package: 2 artifacts", (string) status["log"]);

                // the items are on the live environment: the stylesheet pulled from development into its folder
                Assert.Equal("Hello", live.Scalar("SELECT value FROM cmsLanguageText"));
                Assert.Equal("body { color: teal; }", File.ReadAllText(Path.Combine(live.Folder, "css", "site.css")));

                // the queue is cleared once the work has completed, and the environment is no longer busy
                var until = DateTime.UtcNow.AddSeconds(10);
                while (await Queue(development) != "[]")
                {
                    Assert.True(DateTime.UtcNow < until, await Queue(development));
                    Thread.Sleep(250);
                }
                var idle = await development.Client.SendAsync(development.SignedIn(HttpMethod.Get, Ui + "IsBusy"));
                Assert.Equal(HttpStatusCode.OK, idle.StatusCode);
            }
        }

        [Fact]
        public async Task Queued_document_carries_the_form_that_its_form_picker_holds_to_the_live_environment()
        {
            using (var live = new Site())
            using (var development = new Site(true, liveUrl: $"http://127.0.0.1:{live.Port}"))
            {
                // a page of development picks a form (with a field, a workflow and a data source); live has the schema alone
                await development.Import(FormsTests.Leads, FormsTests.Newsletter, Artifacts.FormPickerType, Artifacts.FormPageType, Artifacts.FormPage("6a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d"));
                await live.Import(Artifacts.FormPickerType, Artifacts.FormPageType);

                var id = development.Scalar("SELECT id FROM umbracoNode WHERE uniqueId = @0", RestoreTests.HomeId);
                await Post(development, "AddToQueue", $"{{\"id\":\"{id}\",\"entityType\":\"document\"}}");
                var status = await Deploy(development, live);
                Assert.Contains("Package: 3 artifacts", (string) status["log"]);

                // the form picker's value connector made the form a dependency of the page: the form came along, with its
                // workflow and its data source
                var data = Path.Combine(live.Folder, "App_Data", "UmbracoForms", "Data");
                Assert.True(File.Exists(Path.Combine(data, "forms", "6a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d.json")), live.Output);
                Assert.True(File.Exists(Path.Combine(data, "workflows", "7a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d.json")));
                Assert.True(File.Exists(Path.Combine(data, "datasources", "2b2c3d4e-5f60-7182-93a4-b5c6d7e8f902.json")));
            }
        }

        [Fact]
        public async Task Content_comparison_sets_a_document_beside_its_copy_on_the_live_environment()
        {
            using (var live = new Site())
            using (var development = new Site(true, liveUrl: $"http://127.0.0.1:{live.Port}"))
            {
                // the same document on both environments, named otherwise on each
                await development.Import(Artifacts.TagsType, Artifacts.PageType, Artifacts.Home("Home"));
                await live.Import(Artifacts.TagsType, Artifacts.PageType, Artifacts.Home("Start"));

                var comparison = await Post(development, "GetContentComparison",
                    $"{{\"udi\":\"umb://document/6e5d4c3b2a1948f7a6b5c4d3e2f1a0b9\",\"culture\":\"\",\"workspaceUrl\":\"http://127.0.0.1:{live.Port}\"}}");

                Assert.Equal("Home", (string) comparison["local"]["variantDisplay"]["Name"]);
                Assert.Equal($"http://127.0.0.1:{development.Port}/", (string) comparison["local"]["url"]);
                Assert.Equal("Start", (string) comparison["remote"]["variantDisplay"]["Name"]);
                Assert.Equal($"http://127.0.0.1:{live.Port}/", (string) comparison["remote"]["url"]);
                Assert.Equal("(Root)", (string) comparison["remote"]["parentName"]);
            }
        }


        private static async Task<JObject> Post(Site site, string action, string json)
        {
            var request = site.SignedIn(HttpMethod.Post, Ui + action);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await site.Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, action + ": " + text + site.Output);
            return text.StartsWith("{") ? JObject.Parse(text) : null;
        }

        /// <summary>
        /// Deploys the queue of development to live: busy while the work runs, its status tells when it is done.
        /// </summary>
        private static async Task<JObject> Deploy(Site development, Site live)
        {
            var sessionId = (string) (await Post(development, "Deploy", $"{{\"targetUrl\":\"http://127.0.0.1:{live.Port}/umbraco/backoffice/Deploy/Environment/\",\"enableLogging\":true}}"))["sessionId"];
            var busy = await development.Client.SendAsync(development.SignedIn(HttpMethod.Get, Ui + "IsBusy"));
            Assert.Equal(HttpStatusCode.ExpectationFailed, busy.StatusCode);
            var until = DateTime.UtcNow.AddSeconds(90);
            JObject status;
            while ((int) (status = await Post(development, "GetStatus", $"{{\"sessionId\":\"{sessionId}\"}}"))["status"] < (int) WorkStatus.Completed)
                Assert.True(DateTime.UtcNow < until, status + development.Output + live.Output);
            Assert.True((int) status["status"] == (int) WorkStatus.Completed, status + development.Output + live.Output);
            Assert.Equal(100, (int) status["percent"]);
            return status;
        }

        private static async Task<string> Queue(Site site)
            => await (await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, Ui + "GetQueue"))).Content.ReadAsStringAsync();

        /// <summary>
        /// Sets the edition that deploys schema and files from the back office (the default edition leaves them to
        /// the disk and the repository), and starts the site again: the host does so once its web.config changes.
        /// </summary>
        private static async Task StartAgainAsBackOfficeOnly(Site site)
        {
            var settings = Path.Combine(site.Folder, "config", "UmbracoDeploy.Settings.config");
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("<deploy />", "<deploy edition=\"BackOfficeOnly\" />"));
            var boots = Regex.Matches(site.Output, "Booted at level").Count;
            File.SetLastWriteTimeUtc(Path.Combine(site.Folder, "web.config"), DateTime.UtcNow);

            var until = DateTime.UtcNow.AddSeconds(60);
            while (Regex.Matches(site.Output, "Booted at level").Count == boots)
            {
                Assert.True(DateTime.UtcNow < until, "The site did not start again." + site.Output);
                Thread.Sleep(500);
                await site.Client.GetAsync("");
            }
        }
    }
}
