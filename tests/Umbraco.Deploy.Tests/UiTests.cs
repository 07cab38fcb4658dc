/*
 * Tests the Deploy back-office endpoints over HTTP against a freshly started Site: the server
 * variables, the content tree menu and the transfer queue. Each request is made signed-in through
 * site.Client, except the one that checks refusal. site.Output is added to assertion messages so
 * that a failure shows the host's log. The queue theory runs once with a database-backed queue and
 * once without, and its steps depend on their order: add, add again, read, remove, clear.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    public class UiTests
    {
        /// <summary>
        /// This path has no leading slash, so it resolves against the client's base address.
        /// </summary>
        private const string Ui = "umbraco/backoffice/Deploy/Ui/";

        [Fact]
        public async Task Server_variables_carry_the_deploy_configuration_and_urls()
        {
            using (var site = new Site())
            {
                var answer = await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, "umbraco/backoffice/api/BackOfficeServerVariables/GetServerVariables"));
                var body = await answer.Content.ReadAsStringAsync();
                Assert.True(answer.IsSuccessStatusCode, body + site.Output);
                // The URL the server reports starts at the site root, with a leading slash that
                // the Ui constant lacks.
                Assert.Contains("\"deployUiBaseUrl\":\"/umbraco/backoffice/Deploy/Ui/\"", body);
                Assert.Contains("\"deploy\":{", body);
            }
        }

        [Fact]
        public async Task Content_tree_menu_offers_transfer_and_restore_toward_the_other_environment()
        {
            // The live URL is only read back below as the transfer target, never called by this
            // test.
            using (var site = new Site(false, liveUrl: "http://127.0.0.1:1"))
            {
                var answer = await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, "umbraco/backoffice/UmbracoTrees/ContentTree/GetMenu?id=-1"));
                var body = await answer.Content.ReadAsStringAsync();
                Assert.True(answer.IsSuccessStatusCode, body + site.Output);
                // Each alias is matched as an exact "alias":"…" JSON pair, so all four menu items
                // must be present.
                foreach (var alias in new[] { "deployQueueForTransfer", "deployRestore", "deployTreeRestore", "deployPartialRestore" })
                    Assert.Contains("\"alias\":\"" + alias + "\"", body);

                // the other environment is the live site, the target of a transfer
                var variables = await site.Json(site.SignedIn(HttpMethod.Get, "umbraco/backoffice/api/BackOfficeServerVariables/GetServerVariables"));
                Assert.Equal("http://127.0.0.1:1", (string) variables["deploy"]["Target"]["Url"]);
            }
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public async Task Transfer_queue_keeps_what_the_user_queued_until_cleared(string useDatabaseTransferQueue)
        {
            // The settings replace the deploy element, so this Site differs from the others only
            // in how the queue is stored.
            using (var site = new Site(false, settings: $"<deploy useDatabaseTransferQueue=\"{useDatabaseTransferQueue}\" />"))
            {
                // This request is not signed in and is sent before anything is queued, so it
                // checks that the endpoint refuses it outright.
                var anonymous = await site.Client.GetAsync(Ui + "GetQueue");
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

                foreach (var entityType in new[] { "document", "media" })
                {
                    var add = site.SignedIn(HttpMethod.Post, Ui + "AddToQueue");
                    // An id of -1 is the root of the content or media tree, and includeDescendants
                    // queues everything below it.
                    add.Content = new StringContent("{\"entityType\":\"" + entityType + "\",\"id\":\"-1\",\"includeDescendants\":true}", Encoding.UTF8, "application/json");
                    var added = await site.Client.SendAsync(add);
                    Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync() + site.Output);
                }

                // a template is queued with the templates beneath it
                await site.Import(Artifacts.MasterTemplate, Artifacts.ArticleTemplate);
                var template = site.SignedIn(HttpMethod.Post, Ui + "AddToQueue");
                // The template's node id is only known after the import, so it is read from
                // umbracoNode by its name.
                template.Content = new StringContent("{\"entityType\":\"template\",\"id\":\"" + site.Scalar("SELECT id FROM umbracoNode WHERE text = 'Master'") + "\",\"includeDescendants\":true}", Encoding.UTF8, "application/json");
                var templated = await site.Client.SendAsync(template);
                Assert.True(templated.IsSuccessStatusCode, await templated.Content.ReadAsStringAsync() + site.Output);

                // an unchanged item queued again is answered as not added
                var again = site.SignedIn(HttpMethod.Post, Ui + "AddToQueue");
                again.Content = new StringContent("{\"entityType\":\"media\",\"id\":\"-1\",\"includeDescendants\":true}", Encoding.UTF8, "application/json");
                // The reply to the repeated add names the item's udi.
                Assert.Contains("umb://media", await (await site.Client.SendAsync(again)).Content.ReadAsStringAsync());

                var queue = await (await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, Ui + "GetQueue"))).Content.ReadAsStringAsync();
                Assert.Contains("umb://document", queue);
                Assert.Contains("true", queue);

                // an item queued without a culture is removed by its udi
                var remove = site.SignedIn(HttpMethod.Post, Ui + "RemoveFromQueue");
                // Single throws unless exactly one queued entry has a document udi, so the
                // document root must have been queued once.
                remove.Content = new StringContent("{\"udi\":\"" + JArray.Parse(queue).Single(x => ((string) x["Udi"]).StartsWith("umb://document"))["Udi"] + "\"}", Encoding.UTF8, "application/json");
                Assert.True((await site.Client.SendAsync(remove)).IsSuccessStatusCode);
                queue = await (await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, Ui + "GetQueue"))).Content.ReadAsStringAsync();
                Assert.DoesNotContain("umb://document", queue);
                // The media entry survives, which shows that removal matched only the given udi.
                Assert.Contains("umb://media", queue);

                var cleared = await site.Client.SendAsync(site.SignedIn(HttpMethod.Post, Ui + "ClearQueue"));
                Assert.True(cleared.IsSuccessStatusCode);
                queue = await (await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, Ui + "GetQueue"))).Content.ReadAsStringAsync();
                // An empty queue is serialised as exactly [], with no whitespace.
                Assert.Equal("[]", queue);
            }
        }
    }
}
