using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    public class DiskTests : IClassFixture<Site>
    {
        private const string Dashboard = "umbraco/backoffice/api/DeployManagementDashboard/";
        private readonly Site _site;

        public DiskTests(Site site)
        {
            _site = site;
        }

        [Fact]
        public async Task Export_writes_the_schema_to_disk_as_artifacts()
        {
            var exported = Path.Combine(_site.Folder, "data", "revision", "language__en-US.uda");

            await _site.RunOperation("deploy-export");

            Assert.Contains("\"IsoCode\": \"en-US\"", File.ReadAllText(exported));
            var dashboard = await (await _site.Client.SendAsync(_site.SignedIn(HttpMethod.Get, Dashboard + "GetDashboard"))).Content.ReadAsStringAsync();
            Assert.Contains("Last deployment operation completed", dashboard);
        }

        [Fact]
        public async Task Import_creates_what_the_artifacts_on_disk_hold()
        {
            File.WriteAllText(Path.Combine(_site.Folder, "data", "revision", "language__da-DK.uda"), @"{
  ""Name"": ""Danish"", ""Alias"": ""da-DK"", ""IsoCode"": ""da-DK"", ""IsDefault"": false, ""IsMandatory"": false,
  ""FallbackLanguageIsoCode"": null, ""Udi"": ""umb://language/da-DK"", ""Dependencies"": [],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.LanguageArtifact"", ""__version"": ""4.8.0""
}");

            await _site.RunOperation("deploy");

            Assert.Equal("Danish", _site.Scalar("SELECT languageCultureName FROM umbracoLanguage WHERE languageISOCode = 'da-DK'"));
        }

        [Fact]
        public async Task Dashboard_refuses_to_write_other_markers()
        {
            var answer = await _site.Client.SendAsync(_site.Operation("deploy-complete"));
            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.Contains("Operation not recognized.", await answer.Content.ReadAsStringAsync());
        }
    }
}
