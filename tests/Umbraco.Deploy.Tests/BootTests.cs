/*
 * Starts one site, then checks that the management dashboard route refuses an anonymous caller
 * with 401 and answers a signed-in back-office user with a body holding "Ready". It then checks in
 * the site's SQLite database that the three deploy tables exist and that the stored migration
 * state equals the expected final state.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Semver;
using Umbraco.Core.Configuration;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    public class BootTests
    {
        private const string Dashboard = "umbraco/backoffice/api/DeployManagementDashboard/GetDashboard";

        [Fact]
        public async Task Site_starts_with_the_add_on_composed_migrated_and_routed()
        {
            // Site is disposed when the using block ends, which also ends the site even when an
            // assertion fails.
            using (var site = new Site())
            {
                // the management dashboard answers through its route, to a signed-in back-office user only
                var anonymous = await site.Client.GetAsync(Dashboard);
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

                var answer = await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, Dashboard));
                var body = await answer.Content.ReadAsStringAsync();
                // The site's output is added to the failure message, so a failed request shows the
                // server log next to the response body.
                Assert.True(answer.IsSuccessStatusCode, body + site.Output);
                Assert.Contains("\"Ready\"", body);

                // DeployComponent ran the add-on's migration plan to its last state
                foreach (var table in new[] { "umbracoDeploySignature", "umbracoDeployDependency", "umbracoDeployTransferQueue" })
                    Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @0", table));
                // LIKE with a leading % matches any key that ends in Deploy.Migration; the value
                // is compared as the exact string, braces included.
                Assert.Equal("{6d9b2927-4b44-4ac4-ace7-2b3de2aecb49}", site.Scalar("SELECT value FROM umbracoKeyValue WHERE key LIKE '%Deploy.Migration'"));
            }
        }
    }
}
