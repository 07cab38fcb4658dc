using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    public class CloudTests
    {
        private const string GetFile = "umbraco/api/LiveEdit/GetFile?path=config/cloudUsers.config";

        [Fact]
        public async Task Cloud_site_initializes_and_serves_live_editing_to_back_office_users()
        {
            using (var site = new Site(cloud: true))
            {
                // live editing answers back-office users only
                var anonymous = await site.Client.GetAsync(GetFile);
                Assert.Equal(HttpStatusCode.Forbidden, anonymous.StatusCode);
                var file = await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, GetFile));
                Assert.True(file.IsSuccessStatusCode, await file.Content.ReadAsStringAsync() + site.Output);
                Assert.Equal(File.ReadAllText(Path.Combine(site.Folder, "config", "cloudUsers.config")), await file.Content.ReadAsStringAsync());

                // CloudInitializer ran before the boot, DeployCloudComponent set up the local git hooks
                Assert.True(Directory.Exists(Path.Combine(site.Folder, "App_Code")));
                Assert.True(File.Exists(Path.Combine(site.Folder, ".git", "hooks", "post-merge")));
            }
        }

        [Fact]
        public async Task Instant_deploy_moves_a_dictionary_item_to_the_live_environment()
        {
            // dictionary items move as content
            const string settings = "<dictionary transferDictionaryAsContent=\"true\" />";
            using (var live = new Site(false, settings: settings))
            using (var development = new Site(true, liveUrl: $"http://127.0.0.1:{live.Port}", settings: settings))
            {
                // the development environment holds the item: imported from disk
                File.WriteAllText(Path.Combine(development.Folder, "data", "revision", "dictionary-item__4c6f7a2e1b3d4e5f8a9b0c1d2e3f4a5b.uda"), @"{
  ""ItemKey"": ""Greeting"", ""ParentId"": null,
  ""Translations"": [ { ""Key"": ""7d1e2f3a-4b5c-4d6e-8f70-81a2b3c4d5e6"", ""Value"": ""Hello"", ""LanguageIsoCode"": ""en-US"" } ],
  ""Udi"": ""umb://dictionary-item/4c6f7a2e1b3d4e5f8a9b0c1d2e3f4a5b"",
  ""Dependencies"": [ { ""Udi"": ""umb://language/en-US"", ""Ordering"": true } ],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.DictionaryItemArtifact"", ""__version"": ""4.8.0""
}");
                await development.RunOperation("deploy");

                var deploy = development.SignedIn(HttpMethod.Post, "umbraco/backoffice/Deploy/Ui/InstantDeploy");
                deploy.Content = new StringContent($"{{\"targetUrl\":\"http://127.0.0.1:{live.Port}/umbraco/backoffice/Deploy/Environment/\",\"enableLogging\":true," +
                    "\"items\":[{\"name\":\"Greeting\",\"udi\":\"umb://dictionary-item/4c6f7a2e1b3d4e5f8a9b0c1d2e3f4a5b\",\"includeDescendants\":false}]}", Encoding.UTF8, "application/json");
                var started = await development.Client.SendAsync(deploy);
                Assert.True(started.IsSuccessStatusCode, await started.Content.ReadAsStringAsync() + development.Output);

                var until = DateTime.UtcNow.AddSeconds(60);
                while (Convert.ToInt64(live.Scalar("SELECT COUNT(*) FROM cmsDictionary WHERE key = 'Greeting'")) == 0)
                {
                    Assert.True(DateTime.UtcNow < until, development.Output + live.Output);
                    Thread.Sleep(250);
                }
                Assert.Equal("Hello", live.Scalar("SELECT value FROM cmsLanguageText"));
            }
        }
    }
}
