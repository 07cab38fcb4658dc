using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Mapping;
using Umbraco.Core.Persistence;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Forms.Artifacts;
using Umbraco.Forms.Core.Models;

namespace Umbraco.Deploy.Forms.ServiceConnectors
{
    /// <summary>
    /// Connector for Umbraco Forms folders under the "forms-folder" GUID Udi. Folders are always
    /// handled as object, and every read, write, id and name lookup goes through
    /// UmbracoFormsCompatibility.
    /// </summary>
    [UdiDefinition("forms-folder", UdiType.GuidUdi)]
    public class FolderConnector : ServiceConnectorBase<FolderArtifact, GuidUdi, ArtifactDeployState<FolderArtifact, object>>
    {
        private readonly UmbracoMapper _mapper;
        private readonly ILogger _logger;
        /// <summary>
        /// These are the only selectors accepted. Explode also switches on them to decide whether
        /// the forms under a folder are included.
        /// </summary>
        private static readonly string[] ValidOpenSelectors =
        {
            "this",
            "this-and-descendants"
        };
        private const string OpenUdiName = "ALL FOLDERS";

        /// <summary>
        /// Initializes a new instance of the FolderConnector class.
        /// </summary>
        /// <param name="mapper">UmbracoMapper.</param>
        /// <param name="logger">logger</param>
        public FolderConnector(UmbracoMapper mapper, ILogger logger) : base()
        {
            _mapper = mapper;
            _logger = logger;
        }

        /// <summary>
        /// Gets an artifact corresponding to an entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>The artifact corresponding to the entity.</returns>
        /// <remarks>This should also take care of creating dependencies.</remarks>
        /// <exception cref="InvalidEntityTypeException">May be thrown if the entity is not of a valid type for this connector.</exception>
        public override FolderArtifact GetArtifact(object entity)
        {
            if (entity.GetType().Name == "Umbraco.Forms.Core.Models.Folder")
            {
                _logger.Debug<FolderConnector>("Unexpected entity type {fullName}. ", entity.GetType().FullName);
                throw new InvalidEntityTypeException($"Unexpected entity type \"{entity.GetType().FullName}\".");
            }

            // The Udi comes from the folder itself, so the artifact is keyed by the folder's own
            // id.
            GuidUdi folderUdi = UmbracoFormsCompatibility.GetFolderUdi(entity);

            return GetArtifact(folderUdi, entity);
        }

        /// <summary>
        /// Gets an artifact corresponding to an Udi.
        /// </summary>
        /// <param name="udi">The Udi.</param>
        /// <returns>The artifact corresponding to the Udi.</returns>
        /// <remarks>This should also take care of creating dependencies.</remarks>
        public override FolderArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            try
            {
                var folder = UmbracoFormsCompatibility.GetFolder(udi.Guid);

                _logger.Debug<FolderConnector>("Got Form artifact with Guid {guid} from DB", udi.Guid);

                return GetArtifact(udi, folder);
            }

            catch (Exception e)

            {
                // A missing folder surfaces as one of these exceptions and is reported as null,
                // which is the normal state on a target before deployment. Every other exception
                // propagates.
                if ((e is NullReferenceException) || (e is EntityNotFoundException))
                {
                    _logger.Debug<FolderConnector>("Cannot find the Folder in the database. We are most likely then on the target site - which does not have the folder record and thus needs to be deployed. Exception type was {exception}", e.GetType());
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Gets an artifact corresponding to a Folder.
        /// </summary>
        /// <param name="udi">The udi.</param>
        /// <param name="folder">The Folder.</param>
        /// <returns>The artifact corresponding to the folder.</returns>
        private FolderArtifact GetArtifact(GuidUdi udi, object folder)
        {
            var dependencies = new ArtifactDependencyCollection();
            var art = folder == null ? null : Map(udi, folder, dependencies);

            if (art != null)
                art.Dependencies = dependencies;

            return art;
        }

        private FolderArtifact Map(GuidUdi udi, object folder, ICollection<ArtifactDependency> dependencies)
        {
            var props = new FolderArtifact(udi, null);

            _mapper.Map(folder, props);

            var parentId = UmbracoFormsCompatibility.GetFolderParentId(folder);
            // A folder without a parent id sits at the top level and records no dependency.
            if (parentId is null)
            {
                return props;
            }

            Udi parentUdi = CreateFolderUdi(parentId.Value);
            // The parent folder is recorded as a dependency in Exist mode, so nested folders rely
            // on their parent being present on the target.
            dependencies.Add(new ArtifactDependency(parentUdi, true, ArtifactDependencyMode.Exist));

            return props;
        }

        /// <summary>
        /// The Udi is closed so the dependency names one folder rather than an open range.
        /// </summary>
        private static Udi CreateFolderUdi(Guid id) => new GuidUdi("forms-folder", id).EnsureClosed();

        /// <summary>
        /// Finds artifacts inside a range.
        /// </summary>
        /// <param name="range">The range.</param>
        /// <param name="udis">A list of udis.</param>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // A root Udi stands for every folder. The udis of all folders are added, and the
            // selector is only validated.
            if (range.Udi.IsRoot) // must be 'open'
            {
                EnsureSelector(range, ValidOpenSelectors);
                udis.AddRange(UmbracoFormsCompatibility.GetFolders().Select(x => UmbracoFormsCompatibility.GetFolderUdi(x)).ToList());
                return;
            }

            var folderGuid = ((GuidUdi)range.Udi).Guid;

            _logger.Debug<FolderConnector>("Fetching from DB the folder {folder}", folderGuid);
            object folder = UmbracoFormsCompatibility.GetFolder(folderGuid);

            // An unknown folder adds nothing, and its selector is never checked.
            if (folder == null)
            {
                return;
            }

            EnsureSelector(range.Selector, ValidOpenSelectors);

            switch (range.Selector)
            {
                case "this":
                    udis.Add(UmbracoFormsCompatibility.GetFolderUdi(folder));
                    break;

                case "this-and-descendants":
                    udis.Add(UmbracoFormsCompatibility.GetFolderUdi(folder));
                    // "this-and-descendants" adds the folder and then the Udis of the forms
                    // returned for it. Those are form Udis, not folder Udis.
                    udis.AddRange(UmbracoFormsCompatibility.GetFormsDescendentFromFolder(folderGuid).Select(x => x.GetUdi()));
                    break;

                default:
                    // This is only reached if ValidOpenSelectors gains a value that has no case
                    // above.
                    throw new InvalidOperationException($"Selector '{range.Selector}' is not supported for form folders.");
            }
        }

        /// <summary>
        /// Gets an Udi and a display text for a string entity type and an integer identifier.
        /// </summary>
        /// <param name="entityType">The string entity type.</param>
        /// <param name="sid">The integer identifier.</param>
        /// <param name="selector">A selector to look for lists and other artifacts.</param>
        /// <returns>The Udi and display text corresponding to the integer identifier.</returns>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {

            // sid must begin with a seven-character prefix such as "folder-". For example,
            // "folder-" followed by a GUID parses, while a sid shorter than seven characters makes
            // Substring throw ArgumentOutOfRangeException before the parse runs.
            if (!Guid.TryParse(sid.Substring("folder-".Length), out Guid guid))
            {
                _logger.Debug<FolderConnector>("Umbraco Forms folder invalid identifier {identifier}", nameof(sid));
                throw new ArgumentException("Invalid identifier.", nameof(sid));
            }

            var folder = UmbracoFormsCompatibility.GetFolder(guid);

            if (folder == null)
            {
                _logger.Debug<FolderConnector>("Could not find an Umbraco Forms folder with the specified identifier {identifier}", nameof(sid));
                throw new ArgumentException("Could not find an Umbraco Forms folder with the specified identifier.", nameof(sid));
            }

            return GetRange(folder, selector);
        }

        /// <summary>
        /// Finds the Umbraco Forms folder corresponding to another entity's Udi and returns an NamedUdiRange for it.
        /// </summary>
        /// <param name="udi">The Udi.</param>
        /// <param name="selector">A selector to look for lists and other artifacts.</param>
        /// <returns>The Udi range.</returns>
        /// <exception cref="ArgumentException"><paramref name="udi"/> is not a valid GuidUdi for a Umbraco Forms folder.</exception>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                // root = everything! cannot really be used with special selectors e.g. ?lists=xxx
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var folder = UmbracoFormsCompatibility.GetFolder(udi.Guid);

            if (folder == null)
            {
                _logger.Debug<FolderConnector>("Could not find an Umbraco Forms folder with the specified identifier {identifier}", nameof(udi));
                throw new ArgumentException("Could not find an Umbraco Forms folder with the specified identifier.", nameof(udi));
            }

            return GetRange(folder, selector);
        }

        private static NamedUdiRange GetRange(object e, string selector)
            => new NamedUdiRange(UmbracoFormsCompatibility.GetFolderUdi(e), UmbracoFormsCompatibility.GetFolderName(e), selector);

        /// <summary>
        /// Handles the process initialization for artifacts.
        /// </summary>
        /// <param name="art">The artifact.</param>
        /// <param name="context">The context.</param>
        /// <returns>The state.</returns>
        public override ArtifactDeployState<FolderArtifact, object> ProcessInit(FolderArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            var folder = MapArtifactToFolder(art);
            return ArtifactDeployState.Create(art, folder, this);
        }

        private object MapArtifactToFolder(FolderArtifact art)
        {

            // A fresh folder instance is created through the compatibility helper and then filled
            // by the mapper. No existing folder is loaded at this point.
            var createNewFolder = UmbracoFormsCompatibility.CreateNewFolder();

            _mapper.Map(art, createNewFolder);

            return createNewFolder;
        }

        /// <summary>
        /// Processes an Umbraco Forms folder.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="context">The deployment context.</param>
        /// <param name="pass">The index of the current artifact pass.</param>
        public override void Process(ArtifactDeployState<FolderArtifact, object> state, IDeployContext context, int pass)
        {
            if (pass == 0)
            {
                _logger.Debug<FolderConnector>("Umbraco Forms folder Pass 0");
                Pass0(state, context);
                // Folders need only one pass. NextPass = -1 ends processing after pass 0.
                state.NextPass = -1;
            }
            else
            {
                _logger.Debug<FolderConnector>("Umbraco Forms DataSource Pass -1 -> Done & Finished");
                state.NextPass = -1;
            }
        }

        private void Pass0(ArtifactDeployState<FolderArtifact, object> state, IDeployContext context)
        {
            var folderGuid = UmbracoFormsCompatibility.GetFolderId(state.Entity);

            // Existence is decided by looking up the folder id on the target. A found folder is
            // updated, and any other folder is inserted.
            var existing = UmbracoFormsCompatibility.GetFolder(folderGuid);

            if (existing != null)
            {
                _logger.Debug<FolderConnector>("Umbraco Forms DataSource DB update state.Entity.Id {id}", folderGuid);
                UmbracoFormsCompatibility.UpdateFolder(state.Entity);
            }
            else
            {
                _logger.Debug<FolderConnector>("Umbraco Forms DataSource DB insert state.Entity.Id {id}", folderGuid);
                UmbracoFormsCompatibility.InsertFolder(state.Entity);

            }

        }

    }
}
