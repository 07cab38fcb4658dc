/*
 * Checks the rows that the site keeps in umbracoDeploySignature and umbracoDeployDependency.
 * ImportPage writes three linked artifacts (a data type, a document type using it, and a document
 * of that type) and runs "deploy" so the CMS's save events sign them. The tests then count rows
 * with Count or read checksums with Site.Scalar. Each test passes its own ids, so its rows never
 * collide with those of another test on the shared site.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// The signatures that the site keeps of its entities: set by the CMS's events, cleared and rebuilt by the
    /// dashboard's operations. Each test imports entities of its own, so that the order of the tests does not matter.
    /// </summary>
    public class SignatureTests : IClassFixture<Site>
    {
        /// <summary>
        /// One site is shared by the class, so the tables also hold rows from the other tests.
        /// </summary>
        private readonly Site _site;

        public SignatureTests(Site site)
        {
            _site = site;
        }

        [Fact]
        public async Task Saving_entities_signs_them_with_their_dependencies()
        {
            // The arguments are the data type id, document type id and document id, then an alias
            // used in names.
            await ImportPage("0cc0eba1996042c9bf9b60e150b429ae", "a2cb7800f97c48b5aa0b7b2a9c4cd8f2", "b3dc8911a08d49c6bb1c8c3bad5de903", "page");

            // Each imported entity gets exactly one signature row, keyed by its udi.
            Assert.Equal(1L, Count("umbracoDeploySignature WHERE udi = @0", "umb://data-type/0cc0eba1996042c9bf9b60e150b429ae"));
            Assert.Equal(1L, Count("umbracoDeploySignature WHERE udi = @0", "umb://document-type/a2cb7800f97c48b5aa0b7b2a9c4cd8f2"));
            Assert.Equal(1L, Count("umbracoDeploySignature WHERE udi = @0", "umb://document/b3dc8911a08d49c6bb1c8c3bad5de903"));
            // The document type depends on the data type because its "link" property uses that
            // data type.
            Assert.Equal(1L, Count("umbracoDeployDependency WHERE sourceUdi = @0 AND targetUdi = @1",
                "umb://document-type/a2cb7800f97c48b5aa0b7b2a9c4cd8f2", "umb://data-type/0cc0eba1996042c9bf9b60e150b429ae"));
            // The document depends on its document type.
            Assert.Equal(1L, Count("umbracoDeployDependency WHERE sourceUdi = @0 AND targetUdi = @1",
                "umb://document/b3dc8911a08d49c6bb1c8c3bad5de903", "umb://document-type/a2cb7800f97c48b5aa0b7b2a9c4cd8f2"));
        }

        [Fact]
        public async Task Clear_signatures_empties_the_signature_tables()
        {
            await ImportPage("5d1a9e0b7c2f4e8a9b3c6d4e2f1a0b9c", "6e2b0f1c8d3a4f9bac4d7e5f3a2b1c0d", "c4ed9a22b19e4ad7ac2d9d4cbe6ef014", "article");
            // Checked as nonzero rather than an exact count, since rows from other tests may be
            // present too.
            Assert.NotEqual(0L, Count("umbracoDeploySignature"));
            Assert.NotEqual(0L, Count("umbracoDeployDependency"));

            // The operation empties both tables for every entity, not only this test's.
            await _site.RunOperation("deploy-clearsignatures");

            Assert.Equal(0L, Count("umbracoDeploySignature"));
            Assert.Equal(0L, Count("umbracoDeployDependency"));
        }

        [Fact]
        public async Task Set_signatures_signs_every_installed_entity_again()
        {
            // The udis that the checksums are compared under before and after the rebuild.
            const string type = "umb://document-type/7f3c1a2d9e4b4a0cbd5e8f6a4b3c2d1e", document = "umb://document/d5fe0b33c2af4be8bd3e0e5dcf7f0125";
            await ImportPage("8a4d2b3e0f5c4b1dce6f9a7b5c4d3e2f", "7f3c1a2d9e4b4a0cbd5e8f6a4b3c2d1e", "d5fe0b33c2af4be8bd3e0e5dcf7f0125", "news");
            // Scalar gives null when no row matches, so the type check below proves both rows
            // existed.
            var signed = _site.Scalar("SELECT checksum FROM umbracoDeploySignature WHERE udi = @0", type);
            var signedDocument = _site.Scalar("SELECT checksum FROM umbracoDeploySignature WHERE udi = @0", document);
            Assert.True(signed is string && signedDocument is string);
            // The tables are cleared first, so anything found afterwards was written by
            // setsignatures.
            await _site.RunOperation("deploy-clearsignatures");

            await _site.RunOperation("deploy-setsignatures");

            // the same signatures as the CMS's events gave, for the schema, the content and the installed language
            Assert.Equal(signed, _site.Scalar("SELECT checksum FROM umbracoDeploySignature WHERE udi = @0", type));
            // The document's checksum is rebuilt to the same value as the save event gave.
            Assert.Equal(signedDocument, _site.Scalar("SELECT checksum FROM umbracoDeploySignature WHERE udi = @0", document));
            // The dependency row is rebuilt too, not only the signatures.
            Assert.Equal(1L, Count("umbracoDeployDependency WHERE sourceUdi = @0 AND targetUdi = @1", type, "umb://data-type/8a4d2b3e0f5c4b1dce6f9a7b5c4d3e2f"));
            // en-US was not imported by this test, yet setsignatures signs it as an installed
            // entity.
            Assert.Equal(1L, Count("umbracoDeploySignature WHERE udi = @0", "umb://language/en-US"));
        }

        private long Count(string from, params object[] args) => Convert.ToInt64(_site.Scalar("SELECT COUNT(*) FROM " + from, args));

        /// <summary>
        /// Imports from disk a data type, a document type that has a property of that data type, and a document of that
        /// document type.
        /// </summary>
        private async Task ImportPage(string dataType, string documentType, string document, string alias)
        {
            // Each file is named by entity type and id joined by "__", matching its Udi field.
            var revision = Path.Combine(_site.Folder, "data", "revision");
            // In these interpolated verbatim strings, doubled quotes give one quote and doubled
            // braces give one literal brace.
            File.WriteAllText(Path.Combine(revision, $"data-type__{dataType}.uda"), $@"{{
  ""Name"": ""Picker of {alias}"", ""Alias"": null, ""EditorAlias"": ""Umbraco.ContentPicker"", ""DatabaseType"": 1, ""Configuration"": {{}}, ""Parent"": null,
  ""Udi"": ""umb://data-type/{dataType}"", ""Dependencies"": [],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.DataTypeArtifact"", ""__version"": ""4.8.0""
}}");
            // New Guids key the property group and its property on each call. The data type's udi
            // appears both on the "link" property and in Dependencies.
            File.WriteAllText(Path.Combine(revision, $"document-type__{documentType}.uda"), $@"{{
  ""Name"": ""{alias}"", ""Alias"": ""{alias}"", ""Icon"": ""icon-document"", ""Thumbnail"": ""folder.png"", ""Description"": null, ""IsContainer"": false,
  ""Permissions"": {{ ""AllowVaryingByCulture"": false, ""AllowVaryingBySegment"": false, ""AllowedAtRoot"": true, ""IsElementType"": false, ""AllowedChildContentTypes"": [] }},
  ""Parent"": null, ""CompositionContentTypes"": [], ""PropertyTypes"": [], ""DefaultTemplate"": null, ""AllowedTemplates"": [],
  ""PropertyGroups"": [ {{ ""Key"": ""{Guid.NewGuid()}"", ""Name"": ""Content"", ""SortOrder"": 0, ""Type"": 0, ""Alias"": ""content"",
    ""PropertyTypes"": [ {{ ""Key"": ""{Guid.NewGuid()}"", ""Alias"": ""link"", ""DataType"": ""umb://data-type/{dataType}"", ""Name"": ""Link"", ""SortOrder"": 0 }} ] }} ],
  ""Udi"": ""umb://document-type/{documentType}"",
  ""Dependencies"": [ {{ ""Udi"": ""umb://data-type/{dataType}"", ""Ordering"": true }} ],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.ContentType.DocumentTypeArtifact"", ""__version"": ""4.8.0""
}}");
            // The document has a draft version and no published version, and it lists its document
            // type as its only dependency.
            File.WriteAllText(Path.Combine(revision, $"document__{document}.uda"), $@"{{
  ""Name"": ""A {alias}"", ""Parent"": null, ""SortOrder"": 0, ""ContentType"": ""umb://document-type/{documentType}"",
  ""CreateDate"": ""2024-01-01T00:00:00"", ""Creator"": null, ""Trashed"": false,
  ""PublishedVersion"": null, ""DraftVersion"": {{ ""Template"": null, ""Properties"": {{}}, ""UpdateDate"": ""2024-01-01T00:00:00"" }},
  ""CultureInfos"": [], ""PublishedCultures"": [], ""Writer"": null, ""PublicAccessRules"": [], ""Schedule"": [], ""Domains"": [],
  ""Udi"": ""umb://document/{document}"",
  ""Dependencies"": [ {{ ""Udi"": ""umb://document-type/{documentType}"", ""Ordering"": true }} ],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.Content.DocumentArtifact"", ""__version"": ""4.8.0""
}}");
            // One import covers all three files, and RunOperation waits until it completes or
            // fails.
            await _site.RunOperation("deploy");
        }
    }
}
