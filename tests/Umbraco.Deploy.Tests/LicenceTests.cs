/*
 * Checks that the unlicensed shared site refuses Deploy's licensed operations. Requests come in
 * two forms: bearer tokens signed with a shared key, as another environment sends them, and
 * back-office requests. A cloud site created inside one test runs an extraction to completion and
 * reports on it. Signed builds the token with HMACAuthentication, using a fresh timestamp and
 * nonce on each call, and Get reuses Signed before switching the method to GET.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Umbraco.Deploy.Authentication;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// One unlicensed on-premises site is shared by all the tests.
    /// </summary>
    public class LicenceTests : IClassFixture<Site>
    {
        /// <summary>
        /// The key the signature is computed with; a different key of the same length is rejected
        /// with 401.
        /// </summary>
        private const string ApiKey = "change-this-shared-api-key";
        /// <summary>
        /// The leading slash is kept because the signature is computed over the path exactly as
        /// written here.
        /// </summary>
        private const string Extract = "/umbraco/UmbracoDeploy/Extract/Start?id=ci";
        private readonly Site _site;

        public LicenceTests(Site site)
        {
            _site = site;
        }

        [Fact]
        public async Task Extraction_takes_a_signed_token_then_refuses_without_a_licence()
        {
            // No Authorization header at all: refused before any licence check.
            var anonymous = await _site.Client.PostAsync(Extract.TrimStart('/'), null);
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

            // A well-formed token with the wrong key: the signature does not match, so 401.
            var wrongKey = await _site.Client.SendAsync(Signed(Extract, "another-key-of-this-length"));
            Assert.Equal(HttpStatusCode.Unauthorized, wrongKey.StatusCode);

            // The right key gets past authentication and reaches the licence check, which fails.
            var signed = await _site.Client.SendAsync(Signed(Extract, ApiKey));
            var body = await signed.Content.ReadAsStringAsync();
            Assert.False(signed.IsSuccessStatusCode, body);
            Assert.Contains("license check failed with status: NoLicense", body);
        }

        [Fact]
        public async Task Deploy_from_the_back_office_refuses_without_a_licence()
        {
            // Without a licence, the status endpoint answers 400 with the status in its text.
            var status = await _site.Client.SendAsync(_site.SignedIn(HttpMethod.Get, "umbraco/backoffice/Deploy/Ui/GetLicenseStatus"));
            Assert.Equal(HttpStatusCode.BadRequest, status.StatusCode);
            Assert.Contains("License is invalid with status NoLicense", await status.Content.ReadAsStringAsync());

            var deploy = _site.SignedIn(HttpMethod.Post, "umbraco/backoffice/Deploy/Ui/Deploy");
            deploy.Content = new StringContent("{\"targetUrl\":\"http://127.0.0.1:1\"}", Encoding.UTF8, "application/json");
            var answer = await _site.Client.SendAsync(deploy);
            var body = await answer.Content.ReadAsStringAsync();
            Assert.False(answer.IsSuccessStatusCode, body);
            Assert.Contains("license check failed with status: NoLicense", body);
        }

        [Fact]
        public async Task Extraction_runs_where_the_licence_is_valid_and_its_status_report_follows_it()
        {
            const string report = "/umbraco/UmbracoDeploy/StatusReport/";
            // On the unlicensed shared site, even the status report refuses.
            var refused = await _site.Client.SendAsync(Get(report + "GetCurrent"));
            Assert.Contains("license check failed with status: NoLicense", await refused.Content.ReadAsStringAsync());

            // A cloud site of its own, stopped and deleted when the using block ends.
            using (var cloud = new Site(true))
            {
                // Unsigned requests are still refused with 401 here.
                Assert.Equal(HttpStatusCode.Unauthorized, (await cloud.Client.GetAsync((report + "GetCurrent").TrimStart('/'))).StatusCode);

                // the extraction reads the artifacts on disk; its report is found by the task's id
                cloud.Write(Artifacts.Greeting);
                // The answer says whether a task started and gives its TaskId.
                var started = await cloud.Json(Signed(Extract, ApiKey));
                Assert.True((bool) started["TaskStarted"], started.ToString());
                JToken work;
                var until = DateTime.UtcNow.AddSeconds(60);
                // Polls the report by task id with no pause between requests; before each new
                // poll, it asserts that 60 seconds have not passed and that the status is not
                // Failed.
                while ((string) (work = await cloud.Json(Get(report + "Get?id=" + started["TaskId"])))["Status"] != "Completed")
                    Assert.True(DateTime.UtcNow < until && (string) work["Status"] != "Failed", work + cloud.Output);
                Assert.Contains("DiskReadWorkItem", (string) work["Type"]);
                // One dictionary row keyed 'Greeting' shows that the extraction imported the
                // written artifact.
                Assert.Equal(1L, cloud.Scalar("SELECT COUNT(*) FROM cmsDictionary WHERE key = 'Greeting'"));
                // GetCurrent reports the same work item as the one looked up by id.
                Assert.Equal((string) work["Id"], (string) (await cloud.Json(Get(report + "GetCurrent")))["Id"]);

                var unknown = await cloud.Json(Get(report + "Get?id=" + Guid.NewGuid()));
                // An unknown id still gets a success answer, since Json asserts success, with this
                // comment.
                Assert.Equal("No work item found with the specified Id", (string) unknown["Comment"]);
            }
        }

        private static HttpRequestMessage Get(string pathAndQuery)
        {
            // GetSignature takes no method, so changing the method after signing keeps the token
            // valid.
            var request = Signed(pathAndQuery, ApiKey);
            request.Method = HttpMethod.Get;
            return request;
        }

        // a bearer token as another environment signs it, with the first commit's HMAC scheme
        private static HttpRequestMessage Signed(string pathAndQuery, string key)
        {
            // The slash is trimmed so the relative path resolves against the client's BaseAddress;
            // the signature still uses the untrimmed path.
            var request = new HttpRequestMessage(HttpMethod.Post, pathAndQuery.TrimStart('/'));
            var timestamp = DateTime.UtcNow;
            var nonce = Guid.NewGuid();
            var signature = HMACAuthentication.GetSignature(pathAndQuery, timestamp, nonce, key);
            // The header value packs the signature, nonce and timestamp that the site checks.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", HMACAuthentication.GenerateAuthorizationHeader(signature, nonce, timestamp));
            return request;
        }
    }
}
