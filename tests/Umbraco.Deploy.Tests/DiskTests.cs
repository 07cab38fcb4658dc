/*
 * Drives the on-premises site's disk operations through the management dashboard and checks the
 * results. Each test writes artifact files into data/revision or triggers a marker, waits for the
 * disk service, then checks the files, the database or the dashboard's answers. All tests share
 * one site, so a test that adds an artifact or leaves a marker deletes it afterwards; otherwise
 * later imports would pick it up or stop on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// xUnit builds one Site for the whole class and passes it to each test's constructor, so files
    /// and database rows persist from test to test.
    /// </summary>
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
            // The export names each file by entity type and id joined by "__", as Site.Write does.
            var exported = Path.Combine(_site.Folder, "data", "revision", "language__en-US.uda");

            // RunOperation deletes deploy-complete, posts the marker and polls every 250 ms until
            // deploy-complete appears; it fails on a deploy-failed marker or after 60 seconds.
            await _site.RunOperation("deploy-export");

            Assert.Contains("\"IsoCode\": \"en-US\"", File.ReadAllText(exported));
            // The answer is read as text only, and its status code is not checked.
            var dashboard = await (await _site.Client.SendAsync(_site.SignedIn(HttpMethod.Get, Dashboard + "GetDashboard"))).Content.ReadAsStringAsync();
            Assert.Contains("Last deployment operation completed", dashboard);
        }

        [Fact]
        public async Task Import_creates_what_the_artifacts_on_disk_hold()
        {
            // An empty Dependencies list lets the language import alone, and the udi matches the
            // file name.
            File.WriteAllText(Path.Combine(_site.Folder, "data", "revision", "language__da-DK.uda"), @"{
  ""Name"": ""Danish"", ""Alias"": ""da-DK"", ""IsoCode"": ""da-DK"", ""IsDefault"": false, ""IsMandatory"": false,
  ""FallbackLanguageIsoCode"": null, ""Udi"": ""umb://language/da-DK"", ""Dependencies"": [],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.LanguageArtifact"", ""__version"": ""4.8.0""
}");

            // "deploy" imports every file in the revision folder, including files that other tests
            // left there.
            await _site.RunOperation("deploy");

            // Scalar reads the site's database file directly rather than going through the site.
            Assert.Equal("Danish", _site.Scalar("SELECT languageCultureName FROM umbracoLanguage WHERE languageISOCode = 'da-DK'"));
        }

        [Fact]
        public async Task Dashboard_refuses_to_write_other_markers()
        {
            // deploy-complete is the marker that the disk service writes when it finishes, so the
            // dashboard rejects it with 400.
            var answer = await _site.Client.SendAsync(_site.Operation("deploy-complete"));
            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
            Assert.Contains("Operation not recognized.", await answer.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Dashboard_compares_the_schema_with_the_artifacts_and_downloads_them()
        {
            // The export comes first so that the en-US file matches the database.
            await _site.RunOperation("deploy-export");
            // an artifact of a language that the site does not hold
            var revision = Path.Combine(_site.Folder, "data", "revision");
            var french = Path.Combine(revision, "language__fr-FR.uda");
            // A copy with the culture replaced gets a new udi and file name, so the entity exists
            // only on disk.
            File.WriteAllText(french, File.ReadAllText(Path.Combine(revision, "language__en-US.uda")).Replace("en-US", "fr-FR"));

            var languages = (await _site.Json(_site.SignedIn(HttpMethod.Get, Dashboard + "GetSchemaComparison")))["schemaComparison"]["Languages"];
            var english = languages.Single(x => (string) x["udi"] == "umb://language/en-US");
            // en-US is in the database, has a file and is identical in both, so all three flags
            // are true.
            Assert.True((bool) english["umbracoExists"] && (bool) english["fileExists"] && (bool) english["isUpToDate"], languages.ToString());
            var onDiskOnly = languages.Single(x => (string) x["udi"] == "umb://language/fr-FR");
            // fr-FR is not in the database, so neither umbracoExists nor isUpToDate may be true.
            Assert.False((bool) onDiskOnly["umbracoExists"] || (bool) onDiskOnly["isUpToDate"], languages.ToString());

            var entity = await _site.Json(_site.SignedIn(HttpMethod.Get, Dashboard + "GetSchemaComparisonForEntity?udi=umb://language/en-US"));
            Assert.Equal("en-US", (string) entity["artifactFromUmbraco"]["IsoCode"]);
            Assert.Equal("en-US", (string) entity["artifactFromFile"]["IsoCode"]);

            // The download is one archive named DeployArtifacts.zip, holding both the exported
            // file and the copied one.
            var download = await _site.Client.SendAsync(_site.SignedIn(HttpMethod.Get, Dashboard + "DownloadDeployArtifacts"));
            Assert.Equal("DeployArtifacts.zip", download.Content.Headers.ContentDisposition.FileName);
            // the archive names its entries in plain text
            var zip = Encoding.ASCII.GetString(await download.Content.ReadAsByteArrayAsync());
            // A ZIP archive begins with the bytes "PK", which survive the ASCII decoding.
            Assert.StartsWith("PK", zip);
            Assert.Contains("language__en-US.uda", zip);
            Assert.Contains("language__fr-FR.uda", zip);
            // Deleted so that later imports on the shared site do not create fr-FR.
            File.Delete(french);
        }

        [Fact]
        public async Task Dashboard_details_the_failed_operation_and_the_settings()
        {
            // a data type whose editor the site does not have
            var broken = Path.Combine(_site.Folder, "data", "revision", "data-type__3e9d0c7b5a1f4e2d8c6b4a2f0e8d6c4b.uda");
            // The editor alias is not registered, so importing this data type fails.
            File.WriteAllText(broken, @"{
  ""Name"": ""Broken"", ""Alias"": null, ""EditorAlias"": ""Nowhere.Editor"", ""DatabaseType"": 1, ""Configuration"": {}, ""Parent"": null,
  ""Udi"": ""umb://data-type/3e9d0c7b5a1f4e2d8c6b4a2f0e8d6c4b"", ""Dependencies"": [],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.DataTypeArtifact"", ""__version"": ""4.8.0""
}");
            // The disk service writes this marker on failure. RunOperation would stop on it, so
            // the test posts the operation itself and polls.
            var failed = Path.Combine(_site.Folder, "data", "deploy-failed");
            // The answer only confirms that the marker was written; the import then runs in the
            // background.
            Assert.True((await _site.Client.SendAsync(_site.Operation("deploy"))).IsSuccessStatusCode);
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!File.Exists(failed))
            {
                Assert.True(DateTime.UtcNow < until, _site.Output);
                Thread.Sleep(250);
            }
            // Removed so that later deploys on the shared site import cleanly.
            File.Delete(broken);

            // The failure detail carries the import's error message.
            var detail = await (await _site.Client.SendAsync(_site.SignedIn(HttpMethod.Get, Dashboard + "GetFailedOperationDetail"))).Content.ReadAsStringAsync();
            Assert.Contains("an editor with alias 'Nowhere.Editor' is not registered", detail);
            // the other tests' operations start without it
            File.Delete(failed);

            var settings = await _site.Json(_site.SignedIn(HttpMethod.Get, Dashboard + "GetConfigurationDetails"));
            // A JSON number is read as a double, so 300 is compared as a double.
            Assert.Equal(300, (double) settings["diskOperationsTimeout"]);
            Assert.Equal("None", (string) settings["allowMembersDeploymentOperations"]);
        }
    }
}
