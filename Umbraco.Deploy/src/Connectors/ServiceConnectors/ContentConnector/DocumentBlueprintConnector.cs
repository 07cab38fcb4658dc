/*
 * Moves Umbraco content blueprints between environments as DocumentArtifacts. GetArtifact reads a
 * blueprint and maps its draft version, writer and culture data, along with the dependencies it
 * collects. GetRange and Explode turn numeric ids, UDIs and selectors into ranges and then into
 * lists of blueprint UDIs. A range can name one blueprint, all blueprints of one content type, or
 * all blueprints at the root. On import, ProcessInit starts the state at pass 3. Pass 3 finds or
 * creates the blueprint and stores it on the state, and pass 4 reads that stored entity to copy
 * properties from the draft version and save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.Content;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentConnector
{
    /// <summary>
    /// Two entity types are handled: a single blueprint, and a content type standing for all of its
    /// blueprints.
    /// </summary>
    [UdiDefinition("document-blueprint", UdiType.GuidUdi)]
    [UdiDefinition("document-type-blueprints", UdiType.GuidUdi)]
    public class DocumentBlueprintConnector : DocumentConnectorBase2
    {
        /// <summary>
        /// These are the passes this connector runs, in order. ProcessInit starts at the first, and
        /// Process asks GetNextPass for the pass after the current one.
        /// </summary>
        private static readonly int[] ProcessPasses = { 3, 4 };

        /// <summary>
        /// These are the selectors checked by EnsureSelector for the root, all-blueprints range.
        /// "this" is not among them.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = {
            "this-and-children",
            "children",
            "this-and-descendants",
            "descendants"
        };

        /// <summary>
        /// Display name given to the root range that covers every blueprint.
        /// </summary>
        private const string OpenUdiName = "ALL BLUEPRINT";

        public DocumentBlueprintConnector(ValueConnectorCollection valueConnectors, IUserService userService, IContentService contentService,
                IContentTypeService contentTypeService, IFileService fileService, IMediaTypeService mediaTypeService, ILocalizationService localizationService)
            : base(contentService, contentTypeService, mediaTypeService, fileService, userService, valueConnectors, localizationService)
        { }

        public override DocumentArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);

            var content = ContentService.GetBlueprintById(udi.Guid);
            // Returns null when no blueprint has this guid, rather than throwing.
            return content == null ? null : GetArtifact(udi, content, contextCache);
        }

        protected override DocumentArtifact GetArtifact(GuidUdi udi, IContent content, IContextCache contextCache)
        {
            var artifact = new DocumentArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();

            MapToArtifact(artifact, content, dependencies, contextCache);

            // This check runs after MapToArtifact, so a published blueprint is rejected only once
            // the common mapping has already run.
            if (content.Published) throw new EnvironmentException("Blueprints should not be published.");

            // Only a draft version is mapped and PublishedVersion is left unset. Process4 on the
            // receiving side requires exactly this shape.
            artifact.DraftVersion = MapVersion(content, dependencies, false, contextCache);

            MapWriter(content, artifact, contextCache);
            MapCultureInfos(content, artifact);

            artifact.Dependencies = dependencies;
            return artifact;
        }

        /// <inheritdoc />
        public override ArtifactDeployState<DocumentArtifact, IContent> ProcessInit(DocumentArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);
            // The entity starts as null. Pass 3 looks it up or creates it from the artifact.
            return ArtifactDeployState.Create<DocumentArtifact, IContent>(art, null, this, ProcessPasses[0]);
        }

        /// <inheritdoc />
        public override void Process(ArtifactDeployState<DocumentArtifact, IContent> state, IDeployContext context, int pass)
        {
            // The next pass is set before dispatching. Passes other than 3 and 4 fall through the
            // switch and do no work.
            state.NextPass = GetNextPass(ProcessPasses, pass);

            switch (pass)
            {
                case 3:
                    Process3(state, context, pass);
                    break;
                case 4:
                    Process4(state, context, pass);
                    break;
            }
        }

        #region Processing

        /// <summary>
        /// Third pass of deployment.
        /// </summary>
        /// <param name="dart">The artifact deploy state.</param>
        /// <param name="context">The deployment context.</param>
        /// <param name="pass">The pass.</param>
        public void Process3(ArtifactDeployState<DocumentArtifact, IContent> dart, IDeployContext context, int pass)
        {
            var contextCache = new DeployContextCache(context);

            var artifact = dart.Artifact;
            // The state's entity is set to the lookup result even when that is null. The create
            // branch below then replaces it.
            var content = dart.Entity = ContentService.GetBlueprintById(artifact.Udi.Guid);

            // Blueprints are flat, so an artifact that carries a parent is rejected before
            // anything is created.
            if (artifact.Parent != null) throw new NotSupportedException("Blueprints have no parent.");

            if (content == null)
            {
                // A missing blueprint is created with no parent and saved at once. This gives pass
                // 4 a persisted entity to update.
                content = CreateContentFromArtifact(contextCache, artifact, null);
                dart.Entity = content;

                ContentService.SaveBlueprint(content);
            }
            else
            {
                // make sure we don't change the content type
                if (contextCache.GetContentTypeById(ContentTypeService, content.ContentTypeId).GetUdi() != artifact.ContentType)
                    throw new ContentTypeChangedException("Content type changes are not supported.");
            }
        }

        /// <summary>
        /// Fourth pass of deployment.
        /// </summary>
        /// <param name="dart">The artifact deploy state.</param>
        /// <param name="context">The deployment context.</param>
        /// <param name="pass">The pass.</param>
        public void Process4(ArtifactDeployState<DocumentArtifact, IContent> dart, IDeployContext context, int pass)
        {
            var contextCache = new DeployContextCache(context);

            var artifact = dart.Artifact;
            // This depends on pass 3 having stored the blueprint on the state. Pass 4 does no
            // lookup of its own.
            var content = dart.Entity;
            var contentType = ContentTypeService.Get(content.ContentTypeId);

            MapCommonDocumentProperties(artifact, content, contextCache);

            if (artifact.PublishedVersion != null)
                throw new NotSupportedException("Blueprint should not be published.");

            // A blueprint that is published on the target is unpublished before its draft data is
            // written.
            if (content.Published)
                ContentService.Unpublish(content); // this will unpublish all cultures

            if (artifact.DraftVersion == null)
                throw new NotSupportedException("Blueprint must have a draft version.");

            // Properties come only from the draft version and are matched against all composition
            // property types of the blueprint's content type.
            MapContentProperties(content, contentType.CompositionPropertyTypes, artifact.DraftVersion.Properties, false, new string[0], contextCache);
            MapTemplate(content, artifact.DraftVersion.Template);

            // The source's update date is copied over, so the saved blueprint keeps the date from
            // the artifact.
            content.UpdateDate = artifact.DraftVersion.UpdateDate;

            ContentService.SaveBlueprint(content);
        }

        #endregion

        #region Explode

        ///<inheritdoc />
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // For this entity type, the range UDI's guid is a content type key. All blueprints of
            // that content type are added.
            if (range.EntityType == "document-type-blueprints")
            {
                // get the content type, return all its blueprints
                var contentType = ContentTypeService.Get(((GuidUdi)range.Udi).Guid);
                foreach (var blueprint in ContentService.GetBlueprintsForContentTypes(contentType.Id))
                    udis.Add(blueprint.GetUdi());
            }
            else if (range.Udi.IsRoot)
            {
                // have to validate the selector
                EnsureSelector(range, ValidOpenSelectors);

                // else it's *all* blueprints
                foreach (var blueprint in ContentService.GetBlueprintsForContentTypes())
                    udis.Add(blueprint.GetUdi());
            }
            else
            {
                // if it is not found, ignore
                var content = ContentService.GetBlueprintById(((GuidUdi)range.Udi).Guid);
                // A range naming a missing blueprint adds nothing and raises no error.
                if (content == null) return;

                // Blueprints have no hierarchy, so "this" is the only selector that yields a UDI.
                // The tree selectors are rejected as unsupported, and anything else as unknown.
                switch (range.Selector)
                {
                    case "this":
                        udis.Add(content.GetUdi());
                        break;
                    case "this-and-descendants":
                    case "this-and-children":
                    case "children":
                    case "descendants":
                        throw new NotSupportedException("panic: Unsupported selector: '" + range.Selector + "'.");
                    default:
                        throw new InvalidOperationException("panic: Unknown selector: '" + range.Selector + "'.");
                }
            }
        }

        #endregion

        #region Udi/Entity

        /// <inheritdoc />
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // Content type ranges are resolved separately. Here sid is a content type id, not a
            // blueprint id.
            if (entityType == "document-type-blueprints")
            {
                return GetRangeForContentType(sid, selector);
            }

            // else get a udi from an object id
            // assume int and assume content, but of course it can fail
            if (!int.TryParse(sid, out var oid)) // udi.Id contains the object id
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            // The root id selects all blueprints. The range uses a blueprint UDI with no guid,
            // together with the caller's validated selector.
            if (oid == Umbraco.Core.Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                var udi = Udi.Create("document-blueprint");
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var content = ContentService.GetBlueprintById(oid);
            if (content == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            // A single blueprint always gets the "this" selector, whatever selector was passed in.
            return GetRange(content, "this");
        }

        private NamedUdiRange GetRangeForContentType(string sid, string selector)
        {
            // else, get a udi from an object id
            // assume int and assume content type, but of course it can fail

            if (!int.TryParse(sid, out var oid)) // udi.Id contains the object id
                throw new ArgumentException("Invalid identifier.", nameof(sid));
            // The root id names no content type, so it is refused for this entity type.
            if (oid == Umbraco.Core.Constants.System.Root)
                throw new ArgumentException($"Identifier cannot be {Umbraco.Core.Constants.System.Root}.", nameof(sid));

            var contentType = ContentTypeService.Get(oid);
            if (contentType == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            // The range is keyed by the content type's guid and named after it. Explode later
            // expands it into that type's blueprints.
            return new NamedUdiRange(new GuidUdi("document-type-blueprints", contentType.Key), contentType.Name, "this");
        }

        /// <inheritdoc />
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // The root UDI keeps the caller's selector once validated. A non-root UDI must resolve
            // to an existing blueprint.
            if (udi.IsRoot)
            {
                // have to validate the selector
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var content = ContentService.GetBlueprintById(udi.Guid);
            if (content == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(content, "this");
        }

        /// <summary>
        /// Builds a range from the blueprint's own UDI and name with the given selector.
        /// </summary>
        private static NamedUdiRange GetRange(IContent e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }
        #endregion

        /// <summary>
        /// The base class uses this to resolve the content type through the context cache, so
        /// repeated lookups can share results.
        /// </summary>
        protected override IContentTypeComposition GetContentType(IContent content, IContextCache contextCache)
            => contextCache.GetContentTypeById(ContentTypeService, content.ContentTypeId);

        /// <summary>
        /// Ids given to the base class are looked up as blueprints, not as ordinary content.
        /// </summary>
        protected override IContent GetContent(int id, IContextCache contextCache)
            => ContentService.GetBlueprintById(id);
    }
}
