/*
 * Deploy artifacts held as JSON text, which tests write to disk or import into a site. The
 * artifacts refer to each other only through matching Udi strings: the page type names the tags
 * data type, Home names the page type, Folder names the media type, and the article template names
 * the master. Two members are built by plain text replacement on others, so the replaced
 * substrings must stay where they are now. Changing an id means changing every string that repeats
 * it.
 */
namespace Umbraco.Deploy.Tests
{
    /// <summary>
    /// Artifacts of the add-on's own format, as another environment writes them to disk: a dictionary item, a data type,
    /// a document type with a property of it and a document of that type, a media type and a media folder of it; a data type
    /// of the forms add-on's form picker, the document type with a property of it instead, and a document that picks a form;
    /// a master template and a template beneath it.
    /// </summary>
    internal static class Artifacts
    {
        /// <summary>
        /// A dictionary item with a single en-US translation, which lists the en-US language as its
        /// only dependency.
        /// </summary>
        public const string Greeting = @"{
  ""ItemKey"": ""Greeting"", ""ParentId"": null,
  ""Translations"": [ { ""Key"": ""7d1e2f3a-4b5c-4d6e-8f70-81a2b3c4d5e6"", ""Value"": ""Hello"", ""LanguageIsoCode"": ""en-US"" } ],
  ""Udi"": ""umb://dictionary-item/4c6f7a2e1b3d4e5f8a9b0c1d2e3f4a5b"",
  ""Dependencies"": [ { ""Udi"": ""umb://language/en-US"", ""Ordering"": true } ],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.DictionaryItemArtifact"", ""__version"": ""4.8.0""
}";

        // an editor without a connector of its own: its values go through the default connector
        public const string TagsType = @"{
  ""Name"": ""Keywords"", ""Alias"": null, ""EditorAlias"": ""Umbraco.Tags"", ""DatabaseType"": 1, ""Configuration"": {}, ""Parent"": null,
  ""Udi"": ""umb://data-type/0a1b2c3d4e5f46a7b8c9d0e1f2a3b4c5"", ""Dependencies"": [],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.DataTypeArtifact"", ""__version"": ""4.8.0""
}";

        /// <summary>
        /// The Keywords data type's udi appears twice here, once in the keywords property and once
        /// in Dependencies. FormPageType replaces that id text in both places and leaves the
        /// document type's own udi unchanged.
        /// </summary>
        public const string PageType = @"{
  ""Name"": ""Page"", ""Alias"": ""page"", ""Icon"": ""icon-document"", ""Thumbnail"": ""folder.png"", ""Description"": null, ""IsContainer"": false,
  ""Permissions"": { ""AllowVaryingByCulture"": false, ""AllowVaryingBySegment"": false, ""AllowedAtRoot"": true, ""IsElementType"": false, ""AllowedChildContentTypes"": [] },
  ""Parent"": null, ""CompositionContentTypes"": [], ""PropertyTypes"": [], ""DefaultTemplate"": null, ""AllowedTemplates"": [],
  ""PropertyGroups"": [ { ""Key"": ""3c4d5e6f-7a8b-49c0-a1b2-c3d4e5f6a7b8"", ""Name"": ""Content"", ""SortOrder"": 0, ""Type"": 0, ""Alias"": ""content"",
    ""PropertyTypes"": [ { ""Key"": ""4d5e6f7a-8b9c-4ad1-b2c3-d4e5f6a7b8c9"", ""Alias"": ""keywords"", ""DataType"": ""umb://data-type/0a1b2c3d4e5f46a7b8c9d0e1f2a3b4c5"", ""Name"": ""Keywords"", ""SortOrder"": 0 } ] } ],
  ""Udi"": ""umb://document-type/1a2b3c4d5e6f47a8b9c0d1e2f3a4b5c6"", ""Dependencies"": [ { ""Udi"": ""umb://data-type/0a1b2c3d4e5f46a7b8c9d0e1f2a3b4c5"", ""Ordering"": true } ],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.ContentType.DocumentTypeArtifact"", ""__version"": ""4.8.0""
}";

        /// <summary>
        /// The name is spliced into the JSON without escaping, so it must contain no quote or
        /// backslash. The Udi is fixed, so each call yields the same document under another name.
        /// The keywords value "news,cms" appears in both the published and the draft version, and
        /// FormPage relies on that exact text.
        /// </summary>
        public static string Home(string name) => @"{
  ""Name"": """ + name + @""", ""Parent"": null, ""SortOrder"": 0, ""ContentType"": ""umb://document-type/1a2b3c4d5e6f47a8b9c0d1e2f3a4b5c6"",
  ""CreateDate"": ""2024-01-01T00:00:00"", ""Creator"": null, ""Trashed"": false,
  ""PublishedVersion"": { ""Template"": null, ""Properties"": { ""keywords"": { """": { ""Value"": ""news,cms"", ""Segments"": [] } } }, ""UpdateDate"": ""2024-01-01T00:00:00"" },
  ""DraftVersion"": { ""Template"": null, ""Properties"": { ""keywords"": { """": { ""Value"": ""news,cms"", ""Segments"": [] } } }, ""UpdateDate"": ""2024-01-01T00:00:00"" },
  ""CultureInfos"": [], ""PublishedCultures"": [], ""Writer"": null, ""PublicAccessRules"": [], ""Schedule"": [], ""Domains"": [],
  ""Udi"": ""umb://document/6e5d4c3b2a1948f7a6b5c4d3e2f1a0b9"",
  ""Dependencies"": [ { ""Udi"": ""umb://document-type/1a2b3c4d5e6f47a8b9c0d1e2f3a4b5c6"", ""Ordering"": true } ],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.Content.DocumentArtifact"", ""__version"": ""4.8.0""
}";

        /// <summary>
        /// A media type with no groups or properties; Folder uses its udi both as its content type
        /// and as its dependency.
        /// </summary>
        public const string FolderType = @"{
  ""Name"": ""Folder"", ""Alias"": ""Folder"", ""Icon"": ""icon-folder"", ""Thumbnail"": ""folder.png"", ""Description"": null, ""IsContainer"": false,
  ""Permissions"": { ""AllowVaryingByCulture"": false, ""AllowVaryingBySegment"": false, ""AllowedAtRoot"": true, ""IsElementType"": false, ""AllowedChildContentTypes"": [] },
  ""Parent"": null, ""CompositionContentTypes"": [], ""PropertyGroups"": [], ""PropertyTypes"": [],
  ""Udi"": ""umb://media-type/2b3c4d5e6f7a48b9c0d1e2f3a4b5c6d7"", ""Dependencies"": [],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.ContentType.MediaTypeArtifact"", ""__version"": ""4.8.0""
}";

        /// <summary>
        /// The media item's id in dashed form. Folder's udi carries the same 32 hex digits without
        /// dashes, so 7f6e5d4c-3b2a-… becomes 7f6e5d4c3b2a….
        /// </summary>
        public const string FolderId = "7f6e5d4c-3b2a-49f8-a7b6-c5d4e3f2a1b0";

        /// <summary>
        /// The name follows the same splicing rule as Home. Because the udi is fixed, every folder
        /// built here is the same media item.
        /// </summary>
        public static string Folder(string name) => @"{
  ""Name"": """ + name + @""", ""Parent"": null, ""SortOrder"": 0, ""ContentType"": ""umb://media-type/2b3c4d5e6f7a48b9c0d1e2f3a4b5c6d7"",
  ""CreateDate"": ""2024-01-01T00:00:00"", ""Creator"": null, ""Trashed"": false, ""Properties"": {},
  ""Udi"": ""umb://media/7f6e5d4c3b2a49f8a7b6c5d4e3f2a1b0"",
  ""Dependencies"": [ { ""Udi"": ""umb://media-type/2b3c4d5e6f7a48b9c0d1e2f3a4b5c6d7"", ""Ordering"": true } ],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.Content.MediaArtifact"", ""__version"": ""4.8.0""
}";

        /// <summary>
        /// A data type of the forms picker editor. FormPageType is PageType with the tags data type
        /// id replaced by this one's, so its property and its dependency point here while its
        /// document-type udi stays that of PageType.
        /// </summary>
        public const string FormPickerType = @"{
  ""Name"": ""Form picker"", ""Alias"": null, ""EditorAlias"": ""UmbracoForms.FormPicker"", ""DatabaseType"": 1, ""Configuration"": {}, ""Parent"": null,
  ""Udi"": ""umb://data-type/ab1c2d3e4f5a46b7c8d9e0f1a2b3c4d5"", ""Dependencies"": [],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.DataTypeArtifact"", ""__version"": ""4.8.0""
}";

        // the page type with a form picker in place of the keywords, and a page that picks the form
        public static readonly string FormPageType = PageType.Replace("0a1b2c3d4e5f46a7b8c9d0e1f2a3b4c5", "ab8b6aba564b74aa949298bf3320c71a");

        /// <summary>
        /// The form id replaces "news,cms" in both the published and the draft values. The document
        /// keeps Home's udi and the content type udi that PageType and FormPageType both carry.
        /// </summary>
        public static string FormPage(string formId) => Home("Contact").Replace("news,cms", formId);

        // a master template and a template beneath it
        public const string MasterTemplate = @"{
  ""Name"": ""Master"", ""Alias"": ""master"", ""File"": null, ""Master"": null,
  ""Udi"": ""umb://template/8a9b0c1d2e3f44a5b6c7d8e9f0a1b2c3"", ""Dependencies"": [],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.TemplateArtifact"", ""__version"": ""4.8.0""
}";

        /// <summary>
        /// Both Master and the single dependency carry MasterTemplate's udi.
        /// </summary>
        public const string ArticleTemplate = @"{
  ""Name"": ""Article"", ""Alias"": ""article"", ""File"": null, ""Master"": ""umb://template/8a9b0c1d2e3f44a5b6c7d8e9f0a1b2c3"",
  ""Udi"": ""umb://template/9b0c1d2e3f4a45b6c7d8e9f0a1b2c3d4"", ""Dependencies"": [ { ""Udi"": ""umb://template/8a9b0c1d2e3f44a5b6c7d8e9f0a1b2c3"", ""Ordering"": true } ],
  ""__type"": ""Umbraco.Deploy,Umbraco.Deploy.Artifacts.TemplateArtifact"", ""__version"": ""4.8.0""
}";
    }
}
