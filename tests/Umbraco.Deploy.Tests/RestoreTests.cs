/*
 * Tests restoring content from a live site into a local one by driving the back-office endpoints
 * over HTTP, then reading the local site's database directly. Each test starts a live site first,
 * so that its url can be handed to the local site, and imports artifacts into both. It then posts
 * a restore request and waits for the work before querying. Post returns the session id from the
 * answer, and Completed polls GetStatus with that id until the work ends. Until polls a count
 * query instead, for the no-nodes flow.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Deploy.Work;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// Restores from the upstream (live) environment into the cloud site, whose licence is valid.
    /// </summary>
    public class RestoreTests
    {
        /// <summary>
        /// Relative path, resolved against each site's client base address; every action name is
        /// appended to it.
        /// </summary>
        private const string Ui = "umbraco/backoffice/Deploy/Ui/";

        // dictionary items move as content
        private const string Settings = "<dictionary transferDictionaryAsContent=\"true\" />";

        /// <summary>
        /// The key that the queries use to find the Home node; TransferTests reads it as well.
        /// </summary>
        internal const string HomeId = "6e5d4c3b-2a19-48f7-a6b5-c4d3e2f1a0b9";

        [Fact]
        public async Task Workspace_restore_brings_the_live_environment_s_content_and_dictionary_into_the_local_site()
        {
            // Both sites take the same settings, so dictionary items travel as content on either
            // side.
            using (var live = new Site(false, settings: Settings))
            using (var local = new Site(true, liveUrl: Url(live), settings: Settings))
            {
                // The local site gets only the types, so the Home node and the dictionary item can
                // reach it only through the restore.
                await local.Import(Artifacts.TagsType, Artifacts.PageType);
                await live.Import(Artifacts.TagsType, Artifacts.PageType, Artifacts.Home("Home"), Artifacts.Greeting);

                // Doubled braces in the interpolated string give literal JSON braces.
                var session = await Post(local, Ui + "Restore", $"{{\"sourceUrl\":\"{Url(live)}\",\"enableLogging\":true}}");
                // the feedback level, asked for meanwhile, leaves the status a number
                await local.Json(local.SignedIn(HttpMethod.Get, Ui + "GetCurrentUserFeedbackLevel"));
                // Without this wait, the queries below could run before the restore has written
                // anything.
                await Completed(local, session);

                Assert.Equal("Home", local.Scalar("SELECT text FROM umbracoNode WHERE uniqueId = @0", HomeId));
                // The dictionary item's text is joined to it by UniqueId and found by its key.
                Assert.Equal("Hello", local.Scalar("SELECT value FROM cmsLanguageText t JOIN cmsDictionary d ON d.id = t.UniqueId WHERE d.key = 'Greeting'"));
                // with its property value, of an editor that has no connector of its own
                Assert.Contains("news,cms", (string) local.Scalar("SELECT data FROM standInNodeData d JOIN umbracoNode n ON n.id = d.nodeId WHERE n.uniqueId = @0", HomeId));
                // the signature that the restore held back while it ran is in the database once it has ended
                Assert.Equal(1L, local.Scalar("SELECT COUNT(*) FROM umbracoDeploySignature WHERE udi = @0", "umb://document/6e5d4c3b2a1948f7a6b5c4d3e2f1a0b9"));
            }
        }

        [Fact]
        public async Task Tree_restore_takes_only_the_types_of_the_tree()
        {
            using (var live = new Site(false, settings: Settings))
            using (var local = new Site(true, liveUrl: Url(live), settings: Settings))
            {
                await local.Import(Artifacts.TagsType, Artifacts.PageType);
                await live.Import(Artifacts.TagsType, Artifacts.PageType, Artifacts.Home("Home"), Artifacts.Greeting);

                // The tree alias restricts the restore to content.
                var session = await Post(local, Ui + "TreeRestore", $"{{\"treeAlias\":\"content\",\"sourceUrl\":\"{Url(live)}\",\"enableLogging\":true}}");
                await Completed(local, session);

                Assert.Equal("Home", local.Scalar("SELECT text FROM umbracoNode WHERE uniqueId = @0", HomeId));
                // The live site holds a dictionary item, so a count of zero shows that the tree
                // restore skipped it.
                Assert.Equal(0L, local.Scalar("SELECT COUNT(*) FROM cmsDictionary"));
            }
        }

        [Fact]
        public async Task Partial_restore_takes_a_node_picked_from_the_live_environment_s_content_tree()
        {
            using (var live = new Site(false))
            using (var local = new Site(true, liveUrl: Url(live)))
            {
                await local.Import(Artifacts.TagsType, Artifacts.PageType);
                await live.Import(Artifacts.TagsType, Artifacts.PageType, Artifacts.Home("Home"));

                // the restore dialog's tree of the live environment's content
                var tree = await local.Client.SendAsync(local.SignedIn(HttpMethod.Get, $"umbraco/backoffice/api/ExternalContentTree/GetNodes?id=-1&workspace={Url(live)}"));
                var nodes = await tree.Content.ReadAsStringAsync();
                // The message joins the answer with both sites' output, so a failure shows why.
                Assert.True(tree.IsSuccessStatusCode, nodes + local.Output + live.Output);
                Assert.Contains("\"name\":\"Home\"", nodes);
                // Takes the first key in the tree's JSON; with no match the group is empty and
                // Guid.Parse throws.
                var key = Guid.Parse(Regex.Match(nodes, "\"key\":\"([^\"]+)\"").Groups[1].Value);

                // The format N writes the 32 hex digits without hyphens, the form the udi takes.
                var session = await Post(local, Ui + "PartialRestore", $"{{\"sourceUrl\":\"{Url(live)}\",\"enableLogging\":true," +
                    $"\"restoreNodes\":[{{\"udi\":\"umb://document/{key:N}\",\"treeAlias\":\"content\",\"includeDescendants\":true}}]}}");
                await Completed(local, session);

                Assert.Equal("Home", local.Scalar("SELECT text FROM umbracoNode WHERE uniqueId = @0", HomeId));
            }
        }

        [Fact]
        public async Task Partial_restore_of_a_local_media_node_takes_the_live_environment_s_version()
        {
            using (var live = new Site(false))
            using (var local = new Site(true, liveUrl: Url(live)))
            {
                // Both folders share FolderId but carry different names, so the final name shows
                // which version won.
                await local.Import(Artifacts.FolderType, Artifacts.Folder("Pictures"));
                await live.Import(Artifacts.FolderType, Artifacts.Folder("Images"));

                // the restore dialog's tree of the live environment's media
                var tree = await local.Client.SendAsync(local.SignedIn(HttpMethod.Get, $"umbraco/backoffice/api/ExternalMediaTree/GetNodes?id=-1&workspace={Url(live)}"));
                var nodes = await tree.Content.ReadAsStringAsync();
                Assert.True(tree.IsSuccessStatusCode, nodes + local.Output + live.Output);
                Assert.Contains("\"name\":\"Images\"", nodes);

                // the node's id in the local media tree
                var id = local.Scalar("SELECT id FROM umbracoNode WHERE uniqueId = @0", Artifacts.FolderId);
                // This node is picked by its local numeric id, not by a udi, and without
                // descendants.
                var session = await Post(local, Ui + "PartialRestore", $"{{\"sourceUrl\":\"{Url(live)}\",\"enableLogging\":true," +
                    $"\"restoreNodes\":[{{\"id\":\"{id}\",\"treeAlias\":\"media\",\"includeDescendants\":false}}]}}");
                await Completed(local, session);

                Assert.Equal("Images", local.Scalar("SELECT text FROM umbracoNode WHERE uniqueId = @0", Artifacts.FolderId));
            }
        }

        [Fact]
        public async Task Empty_site_bootstraps_from_disk_and_from_the_live_environment_without_signing_in()
        {
            // These endpoints are called without signing in, as on a site that has no content yet.
            const string noNodes = "umbraco/backoffice/Deploy/NoNodes/";
            using (var live = new Site(false))
            using (var local = new Site(true, liveUrl: Url(live)))
            {
                // no marker of a pending or failed start: the page may go on
                var markers = await local.Client.GetAsync(noNodes + "CheckMarkers");
                Assert.True(markers.IsSuccessStatusCode, await markers.Content.ReadAsStringAsync() + local.Output);
                // A deploy-failed marker makes CheckMarkers answer 417; deleting it lets the next
                // steps go on.
                File.WriteAllText(Path.Combine(local.Folder, "data", "deploy-failed"), "");
                Assert.Equal(HttpStatusCode.ExpectationFailed, (await local.Client.GetAsync(noNodes + "CheckMarkers")).StatusCode);
                File.Delete(Path.Combine(local.Folder, "data", "deploy-failed"));

                // the disk read trigger imports the artifacts on disk
                local.Write(Artifacts.TagsType, Artifacts.PageType);
                // The answer has no session to poll, so the import is awaited through the database
                // instead.
                await Post(local, noNodes + "CreateDiskReadTrigger", "{}", signedIn: false);
                Until(local, "SELECT COUNT(*) FROM umbracoNode WHERE uniqueId = @0", "1a2b3c4d-5e6f-47a8-b9c0-d1e2f3a4b5c6");

                // the restore takes the live environment's content
                await live.Import(Artifacts.TagsType, Artifacts.PageType, Artifacts.Home("Home"));
                // Like the disk trigger, this request is sent unsigned and is followed by polling
                // the node count.
                await Post(local, noNodes + "NoNodesRestore", $"{{\"sourceUrl\":\"{Url(live)}\",\"enableLogging\":true}}", signedIn: false);
                Until(local, "SELECT COUNT(*) FROM umbracoNode WHERE uniqueId = @0", HomeId);

                // a site with content no longer answers
                Assert.Equal(HttpStatusCode.Unauthorized, (await local.Client.GetAsync(noNodes + "CheckMarkers")).StatusCode);
            }
        }

        private static string Url(Site site) => $"http://127.0.0.1:{site.Port}";



        /// <summary>
        /// Posts a back-office request and returns the session id it answers.
        /// </summary>
        private static async Task<string> Post(Site site, string path, string json, bool signedIn = true)
        {
            // Unsigned requests are used only for the NoNodes endpoints.
            var request = signedIn ? site.SignedIn(HttpMethod.Post, path) : new HttpRequestMessage(HttpMethod.Post, path);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var answer = await site.Client.SendAsync(request);
            var body = await answer.Content.ReadAsStringAsync();
            Assert.True(answer.IsSuccessStatusCode, body + site.Output);
            // If the body has no sessionId, the empty group value "" is returned.
            return Regex.Match(body, "\"sessionId\":\"([^\"]+)\"").Groups[1].Value;
        }

        /// <summary>
        /// Waits until the count that the query asks is no longer zero.
        /// </summary>
        private static void Until(Site site, string count, params object[] args)
        {
            // With 250 ms sleeps, the 60-second deadline allows about 240 polls.
            var until = DateTime.UtcNow.AddSeconds(60);
            // A null result converts to 0, so a missing row keeps the loop waiting.
            while (Convert.ToInt64(site.Scalar(count, args)) == 0)
            {
                // The deadline is checked before each sleep; on failure, the message carries the
                // site's output.
                Assert.True(DateTime.UtcNow < until, site.Output);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Waits until the session's work has ended, and asserts that it completed (GetStatus status Completed).
        /// </summary>
        private static async Task Completed(Site site, string session)
        {
            var until = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
                // A new request is built on every pass, because a request message cannot be sent
                // twice.
                var request = site.SignedIn(HttpMethod.Post, Ui + "GetStatus");
                request.Content = new StringContent($"{{\"sessionId\":\"{session}\"}}", Encoding.UTF8, "application/json");
                var status = await (await site.Client.SendAsync(request)).Content.ReadAsStringAsync();
                var value = int.Parse(Regex.Match(status, "\"status\":(\\d+)").Groups[1].Value);
                // Any status at or past Completed ends the wait, but only Completed itself passes;
                // a later status fails the assertion.
                if (value >= (int) WorkStatus.Completed)
                {
                    Assert.True(value == (int) WorkStatus.Completed, status + site.Output);
                    return;
                }
                // The 90-second deadline exceeds the 60 seconds Until allows.
                Assert.True(DateTime.UtcNow < until, status + site.Output);
                Thread.Sleep(250);
            }
        }
    }
}
