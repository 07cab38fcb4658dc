using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// The cloud site's services for the hosting platform (minor upgrades, package installs), and what the back office
    /// of a hosted site asks the cloud portal; the site reaches the portal stand-in in the cloud part's debug mode.
    /// </summary>
    public class DevOpsTests
    {
        private const string EnvironmentId = "5c0d7e1a-2b3c-4d5e-8f60-718293a4b5c6";

        [Fact]
        public async Task Minor_upgrade_signs_in_at_the_portal_and_leaves_the_site_at_the_host_version()
        {
            using (var portal = new Portal($"- {Site.UserName} {Site.Password} ReadWrite"))
            using (var site = new Site(true, appSettings: new[]
            {
                "Umbraco.Deploy.Debug.IsDebug", "true", "Umbraco.Deploy.Debug.PortalUrl", portal.Url, "Umbraco.Deploy.Debug.EnvironmentId", EnvironmentId,
                "umbracoConfigurationStatus", "8.17.0", "uaas:UseLocalUserForUpgradeAuth", "false"
            }))
            {
                const string upgrades = "umbraco/Upgrades/MinorVersionUpgradeService/";
                var refused = await site.Client.SendAsync(Service(HttpMethod.Get, upgrades + "GetUpgradeSteps", "wrong-password"));
                Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

                var steps = await site.Json(Service(HttpMethod.Get, upgrades + "GetUpgradeSteps", Site.Password));
                Assert.Equal(new[] { "DatabaseInstall", "SetUmbracoVersion" }, steps["steps"].Select(x => (string) x["name"]));

                // one step a call, until the upgrade is complete; the last step restarts the site
                JToken progress = null;
                for (var i = 0; i < 3 && progress?["complete"]?.Value<bool>() != true; i++)
                    progress = await site.Json(Perform(upgrades + "PostPerformUpgrade", steps["installId"]));
                Assert.True(progress["complete"].Value<bool>(), progress + site.Output);
                Assert.Contains("<add key=\"umbracoConfigurationStatus\" value=\"8.18.0\" />", File.ReadAllText(Path.Combine(site.Folder, "web.config")));
                Assert.Contains("Booted at level Run", site.Output);
                Assert.Contains("PostEnvironmentApproval/ site - user " + Site.UserName + ": 401", portal.Output);
            }
        }

        [Fact]
        public async Task Hosted_site_installs_packages_for_local_users_and_takes_feedback_levels_from_the_portal()
        {
            // the portal knows the user of this environment, but not of the site's package installs
            using (var portal = new Portal($"{EnvironmentId} {Site.UserName} - Read"))
            using (var site = new Site(true, appSettings: new[]
            {
                "Umbraco.Deploy.Debug.IsDebug", "true", "Umbraco.Deploy.Debug.PortalUrl", portal.Url, "Umbraco.Deploy.Debug.EnvironmentId", EnvironmentId,
                "Umbraco.Deploy.Debug.IsRunningHosted", "true"
            }))
            {
                // the portal refuses, the site's own user is taken; the starter kit download always runs
                const string packages = "umbraco/PackageInstalls/PackageInstallService/";
                var steps = await site.Json(Service(HttpMethod.Get, packages + "GetPackageInstallSteps", Site.Password));
                var progress = await site.Json(Perform(packages + "PostPerformPackageInstall", steps["installId"]));
                Assert.Equal("StarterKitDownload", (string) progress["stepCompleted"]);

                // a level without "write": information only
                var level = await site.Json(site.SignedIn(HttpMethod.Get, "umbraco/backoffice/Deploy/Ui/GetCurrentUserFeedbackLevel"));
                Assert.Equal("Information", (string) level["level"]);
            }
        }

        private static HttpRequestMessage Service(HttpMethod method, string path, string password)
        {
            var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Site.UserName + ":" + password)));
            request.Headers.Add("X-UmbracoCoreMinorVersionUpgrade", "true");
            request.Headers.Add("X-UmbracoCorePackageInstaller", "true");
            return request;
        }

        private static HttpRequestMessage Perform(string path, JToken installId)
        {
            var request = Service(HttpMethod.Post, path, Site.Password);
            request.Content = new StringContent(new JObject { ["installId"] = installId, ["instructions"] = new JObject() }.ToString(), Encoding.UTF8, "application/json");
            return request;
        }
    }
}
