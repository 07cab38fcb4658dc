using System.IO;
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
    }
}
