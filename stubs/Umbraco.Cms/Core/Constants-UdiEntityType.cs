// Stand-in for the host CMS: the entity types of udis.
using System;
using Umbraco.Core.Models;

namespace Umbraco.Core
{
    public static partial class Constants
    {
        /// <summary>
        /// The entity types of udis.
        /// </summary>
        public static class UdiEntityType
        {
            // guid udis
            public const string Document = "document";
            public const string DocumentBlueprint = "document-blueprint";
            public const string Media = "media";
            public const string Member = "member";
            public const string DocumentType = "document-type";
            public const string MediaType = "media-type";
            public const string MemberType = "member-type";
            public const string DataType = "data-type";
            public const string DocumentTypeContainer = "document-type-container";
            public const string MediaTypeContainer = "media-type-container";
            public const string DataTypeContainer = "data-type-container";
            public const string MemberGroup = "member-group";
            public const string Template = "template";
            public const string RelationType = "relation-type";
            public const string Macro = "macro";
            public const string DictionaryItem = "dictionary-item";

            // string udis
            public const string Language = "language";
            public const string Stylesheet = "stylesheet";
            public const string Script = "script";
            public const string PartialView = "partial-view";
            public const string PartialViewMacro = "partial-view-macro";
            public const string MacroScript = "macroscript";
            public const string MediaFile = "media-file";
            public const string TemplateFile = "template-file";

            /// <summary>
            /// These two lists seed the udi parser. The Umbraco constants also define types such as
            /// any-guid and any-string, which this stub leaves out.
            /// </summary>
            internal static readonly string[] GuidTypes =
            {
                Document, DocumentBlueprint, Media, Member, DocumentType, MediaType, MemberType, DataType,
                DocumentTypeContainer, MediaTypeContainer, DataTypeContainer, MemberGroup, Template, RelationType,
                Macro, DictionaryItem
            };

            internal static readonly string[] StringTypes =
            {
                Language, Stylesheet, Script, PartialView, PartialViewMacro, MacroScript, MediaFile, TemplateFile
            };

            /// <summary>
            /// Gets the udi entity type of an object type.
            /// </summary>
            public static string FromUmbracoObjectType(UmbracoObjectTypes umbracoObjectType)
                => ObjectTypes.GetUdiType(umbracoObjectType)
                   ?? throw new NotSupportedException($"Object type {umbracoObjectType} has no udi entity type.");

            /// <summary>
            /// Gets the object type of a udi entity type.
            /// </summary>
            public static UmbracoObjectTypes ToUmbracoObjectType(string entityType)
            {
                var objectType = ObjectTypes.GetUmbracoObjectType(entityType);
                if (objectType == UmbracoObjectTypes.Unknown)
                    throw new NotSupportedException($"Entity type \"{entityType}\" has no object type.");
                return objectType;
            }
        }
    }
}
