/*
 * Runs sites and drives the deploy add-on's forms support in three ways: through the back office's
 * deploy Ui endpoints, by writing .uda artifact files into data/revision and running the deploy
 * operation, and by importing artifacts. Each test then checks where the definitions landed.
 * Without the StoreUmbracoFormsInDb app setting, they go to JSON files under
 * App_Data/UmbracoForms/Data/{kind}/{dashed id}.json. With it, they go to rows of UFDefinitions.
 * Tests also check that artifact files were written back and that signature rows were added. The
 * artifact constants point at each other by id, so Signup needs Campaigns and Colours, and
 * Newsletter needs Leads.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// Each test owns its sites through using blocks, and failed assertions append the site output
    /// to explain the failure.
    /// </summary>
    public class FormsTests
    {
        /// <summary>
        /// The base path of the back office's deploy Ui endpoints, which are called with a
        /// signed-in request.
        /// </summary>
        private const string Ui = "umbraco/backoffice/Deploy/Ui/";

        // a forms folder; a prevalue source (of the text-file type) and a data source; a form in the folder with a field of
        // the prevalue source and a workflow, and one with a field, a workflow and the data source
        internal const string Campaigns = @"{""Name"":""Campaigns"",""Id"":""1b2c3d4e-5f60-7182-93a4-b5c6d7e8f901"",""ParentId"":null,
  ""Udi"":""umb://forms-folder/1b2c3d4e5f60718293a4b5c6d7e8f901"",""Dependencies"":[],""__type"":""Umbraco.Deploy.Forms,Umbraco.Deploy.Forms.Artifacts.FolderArtifact"",""__version"":""4.8.0""}";

        /// <summary>
        /// A prevalue source whose TextFile setting names a site path. Its Values are the lines
        /// that end up in that file, "red" as a bare value and "blue|Blue" as value and caption.
        /// </summary>
        internal const string Colours = @"{""Name"":""Colours"",""Id"":""3b2c3d4e-5f60-7182-93a4-b5c6d7e8f903"",
  ""FieldPreValueSourceTypeId"":""5f2d7a4c-8b61-4e0f-a3c9-1d6e8b2f7c40"",""Settings"":{""TextFile"":""~/App_Data/colours.txt""},""Values"":[""red"",""blue|Blue""],
  ""Udi"":""umb://forms-prevalue/3b2c3d4e5f60718293a4b5c6d7e8f903"",""Dependencies"":[],""__type"":""Umbraco.Deploy.Forms,Umbraco.Deploy.Forms.Artifacts.PreValueSourceArtifact"",""__version"":""4.8.0""}";

        /// <summary>
        /// A data source, which Newsletter refers to by its Id.
        /// </summary>
        internal const string Leads = @"{""Name"":""Leads"",""Id"":""2b2c3d4e-5f60-7182-93a4-b5c6d7e8f902"",""FormDataSourceTypeId"":""6451e982-3b3b-4c72-9b56-e5e1a56789d7"",""Settings"":{""Table"":""leads""},
  ""Udi"":""umb://forms-datasource/2b2c3d4e5f60718293a4b5c6d7e8f902"",""Dependencies"":[],""__type"":""Umbraco.Deploy.Forms,Umbraco.Deploy.Forms.Artifacts.DataSourceArtifact"",""__version"":""4.8.0""}";

        /// <summary>
        /// Signup's field takes Colours' Id as its PreValueSourceId, and its FolderId is Campaigns'
        /// Id. WorkflowIds is empty while Workflows holds one workflow whose Form is Signup's own
        /// id. Both dependencies use Mode Exist.
        /// </summary>
        internal const string Signup = @"{""Name"":""Signup"",""Id"":""4b2c3d4e-5f60-7182-93a4-b5c6d7e8f904"",""Pages"":[{""FieldSets"":[{""Containers"":[{""Fields"":[
    {""Alias"":""colour"",""FieldTypeId"":""03ce12c9-f6f4-479e-9d33-ca9d9194319c"",""PreValueSourceId"":""3b2c3d4e-5f60-7182-93a4-b5c6d7e8f903""}]}]}]}],
  ""WorkflowIds"":[],""Workflows"":[{""Id"":""5b2c3d4e-5f60-7182-93a4-b5c6d7e8f905"",""Name"":""Save"",""Form"":""4b2c3d4e-5f60-7182-93a4-b5c6d7e8f904"",""WorkflowTypeId"":""89fb1e31-9f36-4e08-9d1b-af1180d340db""}],
  ""FolderId"":""1b2c3d4e-5f60-7182-93a4-b5c6d7e8f901"",""Udi"":""umb://forms-form/4b2c3d4e5f60718293a4b5c6d7e8f904"",
  ""Dependencies"":[{""Udi"":""umb://forms-folder/1b2c3d4e5f60718293a4b5c6d7e8f901"",""Ordering"":false,""Mode"":""Exist""},{""Udi"":""umb://forms-prevalue/3b2c3d4e5f60718293a4b5c6d7e8f903"",""Ordering"":false,""Mode"":""Exist""}],
  ""__type"":""Umbraco.Deploy.Forms,Umbraco.Deploy.Forms.Artifacts.FormArtifact"",""__version"":""4.8.0""}";

        /// <summary>
        /// Unlike Signup, Newsletter lists its workflow in WorkflowIds as well. Its DataSource Id
        /// is the Id of Leads.
        /// </summary>
        internal const string Newsletter = @"{""Name"":""Newsletter"",""Id"":""6a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d"",""Pages"":[{""FieldSets"":[{""Containers"":[{""Fields"":[
    {""Alias"":""email"",""FieldTypeId"":""03ce12c9-f6f4-479e-9d33-ca9d9194319c""}]}]}]}],
  ""WorkflowIds"":[""7a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d""],""Workflows"":[{""Id"":""7a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d"",""Name"":""Save"",""Form"":""6a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d"",
  ""WorkflowTypeId"":""89fb1e31-9f36-4e08-9d1b-af1180d340db""}],""DataSource"":{""Id"":""2b2c3d4e-5f60-7182-93a4-b5c6d7e8f902"",""Mappings"":[]},
  ""Udi"":""umb://forms-form/6a1e7c2d9b3f4e5a8c0d1e2f3a4b5c6d"",""Dependencies"":[{""Udi"":""umb://forms-datasource/2b2c3d4e5f60718293a4b5c6d7e8f902"",""Ordering"":false,""Mode"":""Exist""}],
  ""__type"":""Umbraco.Deploy.Forms,Umbraco.Deploy.Forms.Artifacts.FormArtifact"",""__version"":""4.8.0""}";

        [Fact]
        public async Task Forms_are_registered_for_transfer_and_queued_through_their_connector()
        {
            // The app setting puts the forms add-on in database mode, which the prevalue source
            // queued below relies on.
            using (var site = new Site(false, appSettings: new[] { "Umbraco.Forms.StoreUmbracoFormsInDb", "true" }))
            {
                // FormsTransferServiceComponent registered the forms entity types with the transfer service
                var map = await site.Client.SendAsync(site.SignedIn(HttpMethod.Post, Ui + "GetEntityTypeToNameMap"));
                var body = await map.Content.ReadAsStringAsync();
                // The body and the site output are put in the failure message, so a refused call
                // shows why.
                Assert.True(map.IsSuccessStatusCode, body + site.Output);
                Assert.Contains("\"forms-form\"", body);

                // the forms connector gives the range of all forms
                var add = site.SignedIn(HttpMethod.Post, Ui + "AddToQueue");
                // The id -1 with includeDescendants asks the connector for the range of all forms
                // rather than for one entity.
                add.Content = new StringContent("{\"entityType\":\"forms-form\",\"id\":\"-1\",\"includeDescendants\":true}", Encoding.UTF8, "application/json");
                var added = await site.Client.SendAsync(add);
                Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync() + site.Output);
                // and a prevalue source, kept in the database, queued by its id
                await site.Import(Colours);
                add = site.SignedIn(HttpMethod.Post, Ui + "AddToQueue");
                // The prevalue source is queued by its dashed id, while the queue shows it as a
                // udi with the same digits undashed.
                add.Content = new StringContent("{\"entityType\":\"forms-prevalue\",\"id\":\"3b2c3d4e-5f60-7182-93a4-b5c6d7e8f903\"}", Encoding.UTF8, "application/json");
                added = await site.Client.SendAsync(add);
                Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync() + site.Output);
                var queue = await (await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, Ui + "GetQueue"))).Content.ReadAsStringAsync();
                Assert.Contains("umb://forms-form", queue);
                // Finding both udis shows that the range and the single item both reached the
                // queue.
                Assert.Contains("umb://forms-prevalue/3b2c3d4e5f60718293a4b5c6d7e8f903", queue);
            }
        }

        [Fact]
        public async Task Form_imported_from_disk_is_stored_as_a_file_written_back_to_disk_and_signed()
        {
            // No StoreUmbracoFormsInDb app setting here, so definitions go to the JSON files
            // rather than the database.
            using (var site = new Site(false, settings: "<forms transferFormsAsContent=\"false\" />"))
            {
                // Artifact files are named entity type, two underscores, then the undashed id. The
                // data source is written along with the form that names it.
                var sourceUda = WriteArtifact(site, "forms-datasource__2b2c3d4e5f60718293a4b5c6d7e8f902", Leads);
                var uda = WriteArtifact(site, "forms-form__6a1e7c2d9b3f4e5a8c0d1e2f3a4b5c6d", Newsletter);

                // Deploying reads the revision folder written above and hands each artifact to its
                // connector.
                await site.RunOperation("deploy");

                // the connectors saved the data source, the form's workflow (before the form) and the form in the forms add-on's file storage
                var data = Path.Combine(site.Folder, "App_Data", "UmbracoForms", "Data");
                // Checks only the quoted name, so the test does not depend on how the file store
                // formats its JSON.
                Assert.Contains("\"Leads\"", File.ReadAllText(Path.Combine(data, "datasources", "2b2c3d4e-5f60-7182-93a4-b5c6d7e8f902.json")));
                Assert.Contains("\"Save\"", File.ReadAllText(Path.Combine(data, "workflows", "7a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d.json")));
                Assert.Contains("\"email\"", File.ReadAllText(Path.Combine(data, "forms", "6a1e7c2d-9b3f-4e5a-8c0d-1e2f3a4b5c6d.json")));
                // on their saves FormsDiskServiceComponent wrote their artifacts over the ones read, the form's with its workflow,
                // and SignatureRefresherComponent their signatures
                Assert.Contains("\"Name\": \"Save\"", File.ReadAllText(uda));
                // The artifacts were written compact, so a "Name" followed by a colon and a space
                // is found only if the file was rewritten indented after the save.
                Assert.Contains("\"Name\": \"Leads\"", File.ReadAllText(sourceUda));
                // Two rows, for the form and the data source; the workflow has no udi of its own
                // in this query.
                Assert.Equal(2L, site.Scalar("SELECT COUNT(*) FROM umbracoDeploySignature WHERE udi IN (@0, @1)", "umb://forms-form/6a1e7c2d9b3f4e5a8c0d1e2f3a4b5c6d", "umb://forms-datasource/2b2c3d4e5f60718293a4b5c6d7e8f902"));
            }
        }

        [Fact]
        public async Task Form_folder_and_prevalue_source_imported_from_disk_are_stored_in_the_database_written_back_to_disk_and_signed()
        {
            // Forms kept in the database this time, so the checks move from files to UFDefinitions
            // rows.
            using (var site = new Site(false, settings: "<forms transferFormsAsContent=\"false\" />", appSettings: new[] { "Umbraco.Forms.StoreUmbracoFormsInDb", "true" }))
            {
                var folderUda = WriteArtifact(site, "forms-folder__1b2c3d4e5f60718293a4b5c6d7e8f901", Campaigns);
                var sourceUda = WriteArtifact(site, "forms-prevalue__3b2c3d4e5f60718293a4b5c6d7e8f903", Colours);
                // The form is written with the folder and the prevalue source that its
                // Dependencies name.
                var formUda = WriteArtifact(site, "forms-form__4b2c3d4e5f60718293a4b5c6d7e8f904", Signup);

                await site.RunOperation("deploy");

                // the connectors saved the folder, and the form in it with its workflow, through the forms add-on's database services
                Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM UFDefinitions WHERE kind = 'folder' AND id = @0", "1b2c3d4e-5f60-7182-93a4-b5c6d7e8f901"));
                // The stored definition is expected without a space after the colon, so it must be
                // compact JSON.
                Assert.Contains("\"FolderId\":\"1b2c3d4e-5f60-7182-93a4-b5c6d7e8f901\"", (string) site.Scalar("SELECT definition FROM UFDefinitions WHERE kind = 'form' AND id = @0", "4b2c3d4e-5f60-7182-93a4-b5c6d7e8f904"));
                Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM UFDefinitions WHERE kind = 'workflow' AND id = @0", "5b2c3d4e-5f60-7182-93a4-b5c6d7e8f905"));
                Assert.Equal(1L, site.Scalar("SELECT COUNT(*) FROM UFDefinitions WHERE kind = 'prevaluesource' AND id = @0", "3b2c3d4e-5f60-7182-93a4-b5c6d7e8f903"));
                // The Values were written one per line into the TextFile path. Read back,
                // "blue|Blue" gives value "blue" and caption "Blue", while "red" has no caption.
                Assert.Equal(new[] { "red", "blue|Blue" }, File.ReadAllLines(Path.Combine(site.Folder, "App_Data", "colours.txt")));
                // on their saves FormsDiskServiceDbComponent wrote their artifacts over the ones read, and SignatureRefresherDbComponent their signatures
                Assert.Contains("\"Name\": \"Campaigns\"", File.ReadAllText(folderUda));
                // As in the file-store test, "Name" followed by a colon and a space proves the
                // compact file was overwritten.
                Assert.Contains("\"Name\": \"Signup\"", File.ReadAllText(formUda));
                Assert.Contains("\"Name\": \"Colours\"", File.ReadAllText(sourceUda));
                // Three signatures, for the folder, the form and the prevalue source.
                Assert.Equal(3L, site.Scalar("SELECT COUNT(*) FROM umbracoDeploySignature WHERE udi IN (@0, @1, @2)", "umb://forms-folder/1b2c3d4e5f60718293a4b5c6d7e8f901",
                    "umb://forms-form/4b2c3d4e5f60718293a4b5c6d7e8f904", "umb://forms-prevalue/3b2c3d4e5f60718293a4b5c6d7e8f903"));

                // the form imported again without its workflow loses it
                await site.Import(Regex.Replace(Signup, "\"Workflows\":\\[.*?\\]", "\"Workflows\":[]"));
                // The regex empties only the Workflows array: the lazy .*? stops at the first ']',
                // and Signup's one workflow object holds none. WorkflowIds does not match, because
                // the quote must follow "Workflows". Importing that form removes the workflow row.
                Assert.Equal(0L, site.Scalar("SELECT COUNT(*) FROM UFDefinitions WHERE kind = 'workflow' AND id = @0", "5b2c3d4e-5f60-7182-93a4-b5c6d7e8f905"));

                // a prevalue source rooted at a media item: its artifact names the media item
                await site.Import(Artifacts.FolderType, Artifacts.Folder("Pictures"),
                    Colours.Replace("\"Settings\":{", "\"Settings\":{\"RootNode\":\"umb://media/7f6e5d4c3b2a49f8a7b6c5d4e3f2a1b0\","));
                // The replacement puts RootNode first in Settings. The media type and folder come
                // in the same import, and the prevalue source's artifact file, sourceUda, is
                // rewritten with the media udi.
                Assert.Contains("\"RootNode\": \"umb://media/7f6e5d4c3b2a49f8a7b6c5d4e3f2a1b0\"", File.ReadAllText(sourceUda));
            }
        }

        /// <summary>
        /// Two sites: the local one's liveUrl is the live site's port, and only the live site keeps
        /// forms in the database.
        /// </summary>
        [Fact]
        public async Task Restore_dialog_browses_the_folders_and_forms_of_the_live_environment()
        {
            // the forms add-on keeps its forms in the database there: the forms types have remote trees
            using (var live = new Site(false, appSettings: new[] { "Umbraco.Forms.StoreUmbracoFormsInDb", "true" }))
            using (var local = new Site(false, liveUrl: $"http://127.0.0.1:{live.Port}"))
            {
                // Signup is listed after the folder and the prevalue source that its Dependencies
                // name.
                await live.Import(Campaigns, Colours, Signup);

                // At the root, -1, the tree shows the folder but not Signup, which sits inside
                // that folder.
                var root = await Nodes(local, "-1", live);
                Assert.Contains("\"name\":\"Campaigns\"", root);
                Assert.DoesNotContain("\"name\":\"Signup\"", root);
                // A folder node's id is "folder-" plus the folder's dashed id, and its children
                // include Signup.
                Assert.Contains("\"name\":\"Signup\"", await Nodes(local, "folder-1b2c3d4e-5f60-7182-93a4-b5c6d7e8f901", live));
            }
        }

        /// <summary>
        /// The nodes of the restore dialog's tree of the other environment's forms.
        /// </summary>
        private static async Task<string> Nodes(Site site, string id, Site workspace)
        {
            // The workspace parameter gives the other site's address by its port, and the request
            // is sent to the local site.
            var answer = await site.Client.SendAsync(site.SignedIn(HttpMethod.Get, $"umbraco/backoffice/api/ExternalFormsTree/GetNodes?id={id}&workspace=http://127.0.0.1:{workspace.Port}"));
            var body = await answer.Content.ReadAsStringAsync();
            // Both sites' output goes into the failure message, since the tree is built from the
            // other site's answers.
            Assert.True(answer.IsSuccessStatusCode, body + site.Output + workspace.Output);
            return body;
        }

        /// <summary>
        /// Writes an artifact file, compact: the add-on writes its artifacts indented.
        /// </summary>
        private static string WriteArtifact(Site site, string name, string json)
        {
            // Files go into the site's data/revision folder, where the deploy operation reads
            // them.
            var path = Path.Combine(site.Folder, "data", "revision", name + ".uda");
            // Removing carriage returns and each newline with the two spaces after it joins the
            // continuation lines. For example, "null,\n  \"Udi\"" becomes "null,\"Udi\"", which
            // leaves the JSON valid.
            File.WriteAllText(path, json.Replace("\r", "").Replace("\n  ", ""));
            return path;
        }
    }
}
