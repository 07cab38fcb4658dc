using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    public class FormsTests
    {
        private const string Ui = "umbraco/backoffice/Deploy/Ui/";

        [Fact]
        public async Task Forms_are_registered_for_transfer_and_queued_through_their_connector()
        {
            using (var site = new Site())
            {
                // FormsTransferServiceComponent registered the forms entity types with the transfer service
                var map = await site.Client.SendAsync(site.SignedIn(HttpMethod.Post, Ui + "GetEntityTypeToNameMap"));
                var body = await map.Content.ReadAsStringAsync();
                Assert.True(map.IsSuccessStatusCode, body + site.Output);
                Assert.Contains("\"forms-form\"", body);

                // the forms connector gives the range of all forms
                var add = site.SignedIn(HttpMethod.Post, Ui + "AddToQueue");
                add.Content = new StringContent("{\"entityType\":\"forms-form\",\"id\":\"-1\",\"includeDescendants\":true}", Encoding.UTF8, "application/json");
                var added = await site.Client.SendAsync(add);
                Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync() + site.Output);
                var queue = await (await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, Ui + "GetQueue"))).Content.ReadAsStringAsync();
                Assert.Contains("umb://forms-form", queue);
            }
        }
    }
}
