using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Configuration;
using Semver;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Transfer;

namespace Umbraco.Deploy
{
    /// <summary>
    /// Constants of the add-on, and the registries of the entity types it handles.
    /// </summary>
    /// <remarks>
    /// <para>The registries are static lists that composers and components fill at start-up, so they
    /// are shared by everything in the application domain.</para>
    /// </remarks>
    public static class DeployConstants
    {
        /// <summary>
        /// Gets the version of the add-on; it is written into serialized artifacts.
        /// </summary>
        public static SemVersion Version { get; } = new SemVersion(4, 8, 0);

        /// <summary>
        /// Gets the lowest CMS version the add-on runs on.
        /// </summary>
        public static SemVersion MinUmbracoVersion { get; } = new SemVersion(8, 0, 0);

        /// <summary>
        /// Gets the lowest add-on version whose serialized artifacts can be read.
        /// </summary>
        public static SemVersion MinDeserializeVersion { get; } = new SemVersion(4, 0, 0);

        /// <summary>
        /// Gets or sets a value indicating whether a source always pushes files to the target, instead of
        /// letting the target pull them when it can reach the source.
        /// </summary>
        public static bool ForcePushSourceFiles { get; set; }

        /// <summary>
        /// Gets or sets the number of leading bytes of a media file that its checksum covers;
        /// zero or less means the whole file.
        /// </summary>
        public static long MediaChecksumHeadSize { get; set; } = 1024 * 1024;

        /// <summary>
        /// Gets or sets the way the file connector gets the files of the artifacts it processes.
        /// </summary>
        public static FilesGetMode FileConnectorGetMode { get; set; } = FilesGetMode.GroupedOptimized;

        /// <summary>
        /// Gets the largest request, in bytes, that this site accepts (the maxRequestLength of the
        /// httpRuntime configuration, in kilobytes there; 4 MB when it is not configured).
        /// </summary>
        public static long MaxRequestLength
        {
            get
            {
                const long defaultKiloBytes = 4096;
                long kiloBytes;
                try
                {
                    kiloBytes = WebConfigurationManager.GetSection("system.web/httpRuntime") is HttpRuntimeSection section
                        ? section.MaxRequestLength
                        : defaultKiloBytes;
                }
                catch (System.Configuration.ConfigurationException)
                {
                    kiloBytes = defaultKiloBytes;
                }
                return kiloBytes * 1024;
            }
        }

        /// <summary>
        /// Gets the entity types that can be selected for transfer and restore, with their details.
        /// </summary>
        public static IList<DeployRegisteredEntityTypeDetail> DeployValidEntityTypes { get; } = new List<DeployRegisteredEntityTypeDetail>();

        /// <summary>
        /// Gets the entity types that are written to and read from disk, with their details.
        /// </summary>
        public static IList<DeployDiskRegisteredEntityTypeDetail> DiskEntityTypes { get; } = new List<DeployDiskRegisteredEntityTypeDetail>();

        /// <summary>
        /// Gets the entity types that can be selected for a restore.
        /// </summary>
        public static List<string> RestoreSelectEntityTypes { get; } = new List<string> { EntityTypes.Document, EntityTypes.Media };

        /// <summary>
        /// Gets the entity types that a restore deploys.
        /// </summary>
        public static List<string> RestoreDeployEntityTypes { get; } = new List<string> { EntityTypes.Document, EntityTypes.Media, EntityTypes.MediaFile };

        /// <summary>
        /// Gets the entity types of the CMS's own schema, which the disk service writes as artifact files.
        /// </summary>
        public static ISet<string> CoreDiskEntityTypes { get; } = new HashSet<string>
        {
            EntityTypes.DataType,
            EntityTypes.DataTypeContainer,
            EntityTypes.DictionaryItem,
            EntityTypes.DocumentType,
            EntityTypes.DocumentTypeContainer,
            EntityTypes.Language,
            EntityTypes.Macro,
            EntityTypes.MediaType,
            EntityTypes.MediaTypeContainer,
            EntityTypes.MemberGroup,
            EntityTypes.MemberType,
            EntityTypes.RelationType,
            EntityTypes.Template
        };

        /// <summary>
        /// Gets the entity types that the file connector handles.
        /// </summary>
        public static ISet<string> FileConnectorTypes { get; } = new HashSet<string>
        {
            EntityTypes.TemplateFile,
            EntityTypes.ScriptFile,
            EntityTypes.StylesheetFile,
            EntityTypes.PartialView,
            EntityTypes.MacroScript,
            EntityTypes.PartialViewMacro,
            EntityTypes.MediaFile
        };

        /// <summary>
        /// Gets the schema and file entity types that a transfer does not deploy, but only expects to exist
        /// on the target: those that are not registered in <see cref="DeployValidEntityTypes"/>.
        /// </summary>
        public static IEnumerable<string> DeployIgnoreEntityTypes
            => CoreDiskEntityTypes.Concat(FileConnectorTypes)
                .Except(DeployValidEntityTypes.Select(x => x.EntityType), StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Gets the schema and file entity types that a restore does not deploy, but only expects to exist
        /// locally: those that are not in <see cref="RestoreDeployEntityTypes"/>.
        /// </summary>
        public static IList<string> RestoreIgnoreEntityTypes
            => CoreDiskEntityTypes.Concat(FileConnectorTypes)
                .Except(RestoreDeployEntityTypes, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// The ways the file connector can get files.
        /// </summary>
        public enum FilesGetMode
        {
            /// <summary>
            /// Files are not fetched.
            /// </summary>
            Ignore,

            /// <summary>
            /// Files are not fetched, but must exist locally.
            /// </summary>
            EnsureExists,

            /// <summary>
            /// Each file is fetched on its own (former name of <see cref="StandardOneByOne"/>).
            /// </summary>
            OneByOne,

            /// <summary>
            /// Each file is fetched on its own, when its artifact is processed.
            /// </summary>
            StandardOneByOne,

            /// <summary>
            /// Files are gathered and fetched one by one in a single pass.
            /// </summary>
            GroupedOneByOne,

            /// <summary>
            /// Files are gathered and fetched together in a single pass.
            /// </summary>
            GroupedOptimized
        }

        /// <summary>
        /// The entity types of udis.
        /// </summary>
        public static class EntityTypes
        {
            public const string DataType = "data-type";
            public const string DataTypeContainer = "data-type-container";
            public const string DictionaryItem = "dictionary-item";
            public const string Document = "document";
            public const string DocumentType = "document-type";
            public const string DocumentTypeContainer = "document-type-container";
            public const string Language = "language";
            public const string Macro = "macro";
            public const string MacroScript = "macroscript";
            public const string Media = "media";
            public const string MediaFile = "media-file";
            public const string MediaType = "media-type";
            public const string MediaTypeContainer = "media-type-container";
            public const string Member = "member";
            public const string MemberGroup = "member-group";
            public const string MemberType = "member-type";
            public const string PartialView = "partial-view";
            public const string PartialViewMacro = "partial-view-macro";
            public const string RelationType = "relation-type";
            public const string ScriptFile = "script";
            public const string StylesheetFile = "stylesheet";
            public const string Template = "template";
            public const string TemplateFile = "template-file";
        }

        /// <summary>
        /// The selectors of udi ranges.
        /// </summary>
        public static class Selectors
        {
            public const string This = "this";
            public const string ThisAndChildren = "this-and-children";
            public const string Children = "children";
            public const string ThisAndDescendants = "this-and-descendants";
            public const string Descendants = "descendants";
        }
    }
}
