/*
 * Starts sites through Site and checks their effects over HTTP, on disk, in the site database and
 * in queue folders: live-file editing, git hooks and branch markers, an instant deploy between two
 * sites, the import of cloud users and the commit requests after an export, file-based messaging
 * to the site extension, and the project owner's one-time sign-in with the dashboard and workspace
 * settings. Each test keeps its Site in a using block so that it is disposed at the end. Messages
 * decodes queued bus messages, and Https marks a request as forwarded over HTTPS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// A relative path that the client's BaseAddress resolves; the test compares the answer
        /// with the same file read from the site folder.
        /// </summary>
        private const string GetFile = "umbraco/api/LiveEdit/GetFile?path=config/cloudUsers.config";

        // the development environment of site/cloud/config/UmbracoDeploy.config
        private const string DevelopmentId = "5f0c2a8e-3b1d-4c6a-9e7f-2d4b8a1c6e01";

        [Fact]
        public async Task Cloud_site_initializes_and_serves_live_editing_to_back_office_users()
        {
            // Passing cloud: true makes this a cloud site; the later tests pass the same flag by
            // position.
            using (var site = new Site(cloud: true))
            {
                // live editing answers back-office users only
                var anonymous = await site.Client.GetAsync(GetFile);
                // Live editing refuses an anonymous caller with Forbidden, not with the
                // Unauthorized that the back-office dashboard route gives.
                Assert.Equal(HttpStatusCode.Forbidden, anonymous.StatusCode);
                var file = await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, GetFile));
                Assert.True(file.IsSuccessStatusCode, await file.Content.ReadAsStringAsync() + site.Output);
                // The body must equal the file's text exactly, so any added wrapping or encoding
                // of the file fails here.
                Assert.Equal(File.ReadAllText(Path.Combine(site.Folder, "config", "cloudUsers.config")), await file.Content.ReadAsStringAsync());

                // an editor's file replaces the site's, and is deleted; no path leaves the site
                var update = site.SignedIn(HttpMethod.Post, "umbraco/api/LiveEdit/UpdateFile?path=/css/live.css");
                // One multipart part named "file"; the path query parameter, not the part's file
                // name, decides where the content lands.
                update.Content = new MultipartFormDataContent { { new StringContent("h1 { color: red; }"), "file", "live.css" } };
                Assert.Equal(HttpStatusCode.OK, (await site.Client.SendAsync(update)).StatusCode);
                Assert.Equal("h1 { color: red; }", File.ReadAllText(Path.Combine(site.Folder, "css", "live.css")));
                // Deleting the same path must succeed and leave no file behind.
                Assert.Equal(HttpStatusCode.OK, (await site.Client.SendAsync(site.SignedIn(HttpMethod.Post, "umbraco/api/LiveEdit/DeleteFile?path=/css/live.css"))).StatusCode);
                Assert.False(File.Exists(Path.Combine(site.Folder, "css", "live.css")));
                // A path that climbs above the site root with ".." must be refused with
                // BadRequest.
                Assert.Equal(HttpStatusCode.BadRequest, (await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, "umbraco/api/LiveEdit/GetFile?path=../outside.txt"))).StatusCode);

                // CloudInitializer ran before the boot, DeployCloudComponent set up the local git hooks
                Assert.True(Directory.Exists(Path.Combine(site.Folder, "App_Code")));
                // The post-merge hook shows that the site folder is a git repository with the
                // hooks installed.
                Assert.True(File.Exists(Path.Combine(site.Folder, ".git", "hooks", "post-merge")));

                // a branch checkout leaves the branch marker where the site reads it
                foreach (var command in new[] { "commit -q --allow-empty -m start", "checkout -q -b feature/x" })
                {
                    // The -c options set the committer for this call only, so the empty commit
                    // does not depend on the machine's git configuration; each command must exit
                    // with 0.
                    var git = Process.Start(new ProcessStartInfo("git", "-c user.name=test -c user.email=test@example.org " + command) { WorkingDirectory = site.Folder, UseShellExecute = false });
                    git.WaitForExit();
                    Assert.Equal(0, git.ExitCode);
                }
                // The branch feature/x gives the marker file feature-x, with the slash turned into
                // a dash.
                Assert.True(File.Exists(Path.Combine(site.Folder, "App_Data", "courier", "branch", "feature-x")));
            }
        }

        [Fact]
        public async Task Instant_deploy_moves_a_dictionary_item_to_the_live_environment()
        {
            // dictionary items move as content
            const string settings = "<dictionary transferDictionaryAsContent=\"true\" />";
            // Live is built first so that its Port is known for the development site's liveUrl.
            // Live runs with the cloud flag false, and both sites share the settings, so each end
            // treats dictionary items as content.
            using (var live = new Site(false, settings: settings))
            using (var development = new Site(true, liveUrl: $"http://127.0.0.1:{live.Port}", settings: settings))
            {
                // the development environment holds the item: imported from disk
                await development.Import(Artifacts.Greeting);

                // The targetUrl points at live's Environment endpoint on its port, and
                // includeDescendants false moves only the item that the udi names.
                var deploy = development.SignedIn(HttpMethod.Post, "umbraco/backoffice/Deploy/Ui/InstantDeploy");
                deploy.Content = new StringContent($"{{\"targetUrl\":\"http://127.0.0.1:{live.Port}/umbraco/backoffice/Deploy/Environment/\",\"enableLogging\":true," +
                    "\"items\":[{\"name\":\"Greeting\",\"udi\":\"umb://dictionary-item/4c6f7a2e1b3d4e5f8a9b0c1d2e3f4a5b\",\"includeDescendants\":false}]}", Encoding.UTF8, "application/json");
                var started = await development.Client.SendAsync(deploy);
                // This shows only that the deploy started; the transfer finishes later, so the
                // loop below polls live's database.
                Assert.True(started.IsSuccessStatusCode, await started.Content.ReadAsStringAsync() + development.Output);

                // Polls every 250 ms for at most 60 s, about 240 checks. On timeout the assert
                // fails with the output of both sites.
                var until = DateTime.UtcNow.AddSeconds(60);
                // Scalar gives an object; Convert.ToInt64 turns SQLite's 64-bit COUNT into a
                // number to compare with 0.
                while (Convert.ToInt64(live.Scalar("SELECT COUNT(*) FROM cmsDictionary WHERE key = 'Greeting'")) == 0)
                {
                    Assert.True(DateTime.UtcNow < until, development.Output + live.Output);
                    Thread.Sleep(250);
                }
                // The query has no filter, so it expects live's cmsLanguageText to hold just one
                // row, the text of the moved item.
                Assert.Equal("Hello", live.Scalar("SELECT value FROM cmsLanguageText"));
            }
        }

        [Fact]
        public async Task Hosted_site_imports_cloud_users_before_a_disk_import_and_relays_the_files_to_the_platform()
        {
            // The APPSETTING_ prefix is the form in which Azure App Service passes app settings as
            // environment variables; this one gives the site the development environment's id.
            using (var site = new Site(true, environment: new Dictionary<string, string> { ["APPSETTING_Umbraco.Cloud.EnvironmentId"] = DevelopmentId }))
            {
                var users = Directory.CreateDirectory(Path.Combine(site.Folder, "data", "backoffice", "users")).FullName;
                File.WriteAllText(Path.Combine(users, "editor.courier"),
                    "{\"Name\":\"Cloud Editor\",\"Email\":\"editor@example.org\",\"UserType\":\"admin\",\"HashedPasword\":\"legacy\",\"ModernHashedPasword\":\"modern\"}");
                // The artifacts are written to disk only, so the deploy operation must import
                // them.
                site.Write(Artifacts.Greeting, Artifacts.TagsType);

                // After the operation the user must be in umbracoUser, and its file must be
                // renamed with a leading underscore.
                await site.RunOperation("deploy");

                // the user is in the database, its file marked as imported
                Assert.Equal("Cloud Editor", site.Scalar("SELECT userName FROM umbracoUser WHERE userEmail = 'editor@example.org'"));
                Assert.True(File.Exists(Path.Combine(users, "_editor.courier")));
                Assert.False(File.Exists(Path.Combine(users, "editor.courier")));

                // an export writes the schema to disk: the platform is asked to commit the files
                await site.RunOperation("deploy-export");
                // The bus' file transport keeps each queue as a folder of JSON files under
                // App_Data/msmq.
                var requests = Messages(Path.Combine(site.Folder, "App_Data", "msmq", "concorde.mainservice.receiver"));
                // Both the renamed user file and the exported language artifact must appear in
                // commit requests.
                Assert.Contains(requests, x => x.Contains("CopyAndCommitFilesWithIdentifierRequest") && x.Contains("_editor.courier"));
                Assert.Contains(requests, x => x.Contains("CopyAndCommitFilesWithIdentifierRequest") && x.Contains("language__en-US.uda"));
                // the export's three files go in one request, which names the first and counts the other two
                Assert.Contains(requests, x => Regex.IsMatch(x, "\"CommitMessage\":\"Adding [a-z-]+ '[^']+' along with 2 other items\""));
            }
        }

        [Fact]
        public async Task Hosted_site_with_file_based_messaging_asks_the_site_extension_to_commit_written_artifacts()
        {
            // the site extension's input queue, which the site extension keeps
            var home = Path.Combine(Path.GetTempPath(), "deploy-home-" + Guid.NewGuid().ToString("N"));
            // A HOME folder unique to this run holds the queue. The finally block deletes it even
            // when an assertion fails.
            var queue = Directory.CreateDirectory(Path.Combine(home, "data", "UmbracoCloudDeploymentSiteExtension", "siteext-input-queue")).FullName;
            try
            {
                // HOME points the site at the temporary folder, and the app setting
                // Umbraco.Cloud.Deploy.Messaging set to FileBased sends commands to the site
                // extension's queue instead of the bus.
                using (var site = new Site(true, environment: new Dictionary<string, string> { ["APPSETTING_Umbraco.Cloud.EnvironmentId"] = DevelopmentId, ["HOME"] = home },
                    appSettings: new[] { "Umbraco.Cloud.Deploy.Messaging", "FileBased" }))
                {
                    await site.RunOperation("deploy-export");

                    // the file to commit, relative to the site's root
                    var commands = Messages(queue);
                    // The file is named relative to the site root with forward slashes, and the
                    // command must also say "Adding language".
                    Assert.Contains(commands, x => x.Contains("\"data/revision/language__en-US.uda\"") && x.Contains("Adding language"));
                }
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public async Task Project_owner_signs_in_once_to_the_hosted_back_office_which_shows_the_cloud_dashboard_and_workspaces()
        {
            // Redirects are not followed, so the 302 and its Set-Cookie can be read. Cookies are
            // not stored, so a request carries a cookie only when the test adds it.
            using (var site = new Site(true, environment: new Dictionary<string, string> { ["APPSETTING_Umbraco.Cloud.EnvironmentId"] = DevelopmentId }))
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = site.Client.BaseAddress })
            {
                // the platform leaves the project owner's sign-in for one request, which asks for the back office
                var login = $"umbraco/UmbracoCloud/AutoSignIn/Login?ProjectId={DevelopmentId}&Email={Site.UserName}";
                // The owner file holds two lines, the project id and then the user name, which
                // must match the ProjectId and Email of the sign-in query.
                var ownerFile = Path.Combine(Directory.CreateDirectory(Path.Combine(site.Folder, "App_Data", "TEMP", "UmbracoCloud")).FullName, "ProjectOwner.config");
                File.WriteAllText(ownerFile, DevelopmentId + "\n" + Site.UserName + "\n");
                // A successful sign-in redirects to /umbraco/ and deletes the owner file, so it
                // serves one request only.
                var signIn = await browser.SendAsync(Https(HttpMethod.Get, login));
                Assert.True(signIn.StatusCode == HttpStatusCode.Redirect, signIn.StatusCode + await signIn.Content.ReadAsStringAsync() + site.Output);
                Assert.Equal("/umbraco/", signIn.Headers.Location.OriginalString);
                Assert.False(File.Exists(ownerFile));
                // Keeps the one Set-Cookie header's name=value part, before the first semicolon,
                // and drops its attributes.
                var cookie = signIn.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
                var request = Https(HttpMethod.Get, "umbraco/backoffice/api/BackOfficeServerVariables/GetServerVariables");
                request.Headers.Add("Cookie", cookie);
                // That cookie alone must sign the request in to the back office.
                Assert.Equal(HttpStatusCode.OK, (await browser.SendAsync(request)).StatusCode);

                // once only: the owner has signed in now
                File.WriteAllText(ownerFile, DevelopmentId + "\n" + Site.UserName + "\n");
                var again = await browser.SendAsync(Https(HttpMethod.Get, login));
                Assert.Equal(HttpStatusCode.Redirect, again.StatusCode);
                Assert.False(again.Headers.Contains("Set-Cookie"));

                // the cloud dashboard in the content section
                var dashboards = await site.Json(site.SignedIn(HttpMethod.Get, "umbraco/backoffice/UmbracoApi/Dashboard/GetDashboard?section=content"));
                // The content section must list the deploy dashboard with the cloud dashboard
                // view.
                Assert.Contains(dashboards, x => (string) x["alias"] == "deploy" && (string) x["view"] == "/App_Plugins/Deploy/views/dashboards/cloud-dashboard.html");

                // this is the development environment: it deploys to live, and restores from it
                var deploy = (await site.Json(site.SignedIn(HttpMethod.Get, "umbraco/backoffice/api/BackOfficeServerVariables/GetServerVariables")))["deploy"];
                Assert.Equal("Development", (string) deploy["CurrentWorkspace"]);
                // The workspaces come in the order Local, Development, Live, and only Live is
                // offered for restore.
                Assert.Equal(new[] { "Local", "Development", "Live" }, deploy["Workspaces"].Select(x => (string) x["Name"]));
                // The target's DeployUrl uses port 8080, the same for every run, while test sites
                // get their own ports.
                Assert.Equal("http://127.0.0.1:8080/umbraco/backoffice/Deploy/Environment/", (string) deploy["Target"]["DeployUrl"]);
                Assert.Equal(new[] { "Live" }, deploy["RestoreWorkspaces"].Select(x => (string) x["Name"]));
            }
        }

        /// <summary>
        /// A request that the platform's front end took over HTTPS.
        /// </summary>
        private static HttpRequestMessage Https(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, path);
            // The forwarded-protocol header makes the site treat the request as one that reached
            // the front end over HTTPS.
            request.Headers.Add("X-Forwarded-Proto", "https");
            return request;
        }


        /// <summary>
        /// The bodies of the messages in a queue of the bus' file transport.
        /// </summary>
        private static List<string> Messages(string queue)
        {
            // The folder is checked first, with its path as the message, so a missing queue fails
            // as an assertion and not as an exception from GetFiles.
            Assert.True(Directory.Exists(queue), queue);
            // Each JSON file wraps a message whose Body is base64 of UTF-8 text. The decoded
            // bodies are returned in no set order, which suits callers that only use Contains.
            return Directory.GetFiles(queue, "*.json")
                .Select(x => JObject.Parse(File.ReadAllText(x)))
                .Select(x => Encoding.UTF8.GetString(Convert.FromBase64String((string) x["Body"])))
                .ToList();
        }
    }
}
