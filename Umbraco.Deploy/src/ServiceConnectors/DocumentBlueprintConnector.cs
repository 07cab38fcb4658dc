using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.ValueConnectors;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Represents a deploy service connector that deploys content blueprints.
    /// </summary>
    [UdiDefinition("document-blueprint", UdiType.GuidUdi)] // customize the UDI
    [UdiDefinition("document-type-blueprints", UdiType.GuidUdi)] // customize the UDI
    public class DocumentBlueprintConnector : ContentConnectorBase<DocumentArtifact, IContent>
    {
        private readonly IContentService _contentService;
        private readonly IContentTypeService _contentTypeService;
        private readonly IFileService _fileService;
        private const string OpenUdiName = "ALL BLUEPRINT"; // customize the name

        /// <summary>
        /// Pass 3 finds or creates the blueprint and pass 4 maps name, properties and template. The
        /// first entry is the pass ProcessInit schedules, so the two values must stay in ascending
        /// order.
        /// </summary>
        private static readonly int[] ProcessPasses = { 3, 4 }; // customize the array - define deploy passes

        // as the GetRange infrastructure does not support open ranges, default ranges only
        private static readonly string[] ValidOpenSelectors = { "this-and-children", "children", "this-and-descendants", "descendants" }; // customize the array - define supported selectors for open ranges (no default ranges)

        public DocumentBlueprintConnector(ValueConnectorCollection valueConnectors, IUserService userService, IContentService contentService, IContentTypeService contentTypeService, IFileService fileService)
            : base(valueConnectors, userService)
        {
            _contentService = contentService ?? throw new ArgumentNullException(nameof(contentService));
            _contentTypeService = contentTypeService ?? throw new ArgumentNullException(nameof(contentTypeService));
            _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
        }

        /// <inheritdoc />
        public override DocumentArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            var content = _contentService.GetBlueprintById(udi.Guid);
            return content != null ? GetArtifact(udi, content) : null;
        }

        /// <inheritdoc />
        public override DocumentArtifact GetArtifact(object o)
        {
            if (!(o is IContent content))
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            return GetArtifact(content.GetUdi(), content);
        }

        private DocumentArtifact GetArtifact(GuidUdi udi, IContent content)
        {
            var art = new DocumentArtifact(udi);
            var deps = new ArtifactDependencyCollection();

            // map
            Map(art, content, deps);

            // blueprints are like documents except they are never published
            if (content.Published || content.HasPublishedVersion)
                throw new EnvironmentException("Blueprints should not be published.");

            // Only a draft version is mapped. The template dependency uses Exist mode, so the
            // template must already be present on the target.
            art.DraftVersion = MapVersion(content, deps);

            // writer = user who saved the document
            var writer = UserService.GetUserById(content.WriterId);
            // A writer id that resolves to no user leaves Writer null, and pass 4 then maps it
            // back to user id 0.
            art.Writer = writer?.Username;

            art.Dependencies = deps;

            return art;
        }

        private DocumentArtifact.DocumentVersion MapVersion(IContent content, ICollection<ArtifactDependency> dependencies) // customize the signature - add supplementary parameters
        {
            var ver = new DocumentArtifact.DocumentVersion();

            if (content.Template != null)
            {
                ver.Template = content.Template.GetUdi();
                dependencies.Add(new ArtifactDependency(ver.Template, true, ArtifactDependencyMode.Exist));
            }

            ver.Properties = MapProperties(content.Properties, dependencies);
            ver.UpdateDate = content.UpdateDate;

            return ver;
        }

        /// <inheritdoc />
        public override ArtifactDeployState<DocumentArtifact, IContent> ProcessInit(DocumentArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            // entity is null
            // set next pass
            return ArtifactDeployState.Create<DocumentArtifact, IContent>(art, null, this, ProcessPasses[0]);
        }

        /// <inheritdoc />
        public override void Process(ArtifactDeployState<DocumentArtifact, IContent> state, IDeployContext context, int pass)
        {
            // NextPass is set before the pass runs, so a pass that throws still leaves the state
            // pointing at the following pass.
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

        public void Process3(ArtifactDeployState<DocumentArtifact, IContent> dart, IDeployContext context, int pass)
        {
            var art = dart.Artifact;

            // The entity is stored on the state here so that pass 4 can read it without loading it
            // again; pass 4 expects it to be non-null.
            var content = dart.Entity = _contentService.GetBlueprintById(art.Udi.Guid);
            if (art.Parent != null) // customize as needed - handling the parent
                throw new NotSupportedException("Blueprints have no parent.");

            if (content == null)
            {
                art.ContentType.EnsureType(Constants.UdiEntityType.DocumentType);
                var contentType = _contentTypeService.GetContentType(art.ContentType.Guid) // customize the call as needed - getting the content can require the load of additional property that are not loaded by default
                    ?? throw new EnvironmentException($"Could not get content type with id {art.ContentType.Guid}."); // customize the exception as needed

                // The parent id -1 matches the rule that blueprints never have a parent.
                content = new Umbraco.Core.Models.Content(art.Name, -1, contentType); // customize - the service might have a CreateContentWithIdentity method, or maybe you should Map or MapProperties
                dart.Entity = content;
                content.Key = art.Key;

                // configure date, author
                // may want it after MapProperties so it overrides any 'createBy' etc... on the document
                var creator = UserService.GetByUsername(art.Creator);
                // A creator name that does not resolve falls back to user id 0 and does not fail
                // the deploy.
                content.CreatorId = creator?.Id ?? 0; // default to admin (0) when the user is not found
                content.CreateDate = art.CreateDate;
                // UpdateDate takes the create date for now; pass 4 overwrites it with the draft
                // version's UpdateDate.
                content.UpdateDate = art.CreateDate; // sic, until we process the last, final pass

                _contentService.SaveBlueprint(content);
            }
            else
            {
                var contentType = content.ContentType;
                // An existing blueprint keeps its content type. A mismatch fails the deploy,
                // because properties would be mapped against the wrong type.
                if (contentType.GetUdi() != art.ContentType)
                    throw new ContentTypeChangedException("Content type changes are not supported."); // customize the exception as needed
            }
        }

        public void Process4(ArtifactDeployState<DocumentArtifact, IContent> dart, IDeployContext context, int pass)
        {
            var art = dart.Artifact;
            var content = dart.Entity;
            var contentType = content.ContentType;

            // map the rest and deploy
            content.Name = art.Name;
            content.SortOrder = art.SortOrder;

            // writer = user who saved the document
            var writer = UserService.GetByUsername(art.Writer);
            content.WriterId = writer?.Id ?? 0;

            // blueprints are never published
            if (art.PublishedVersion != null)
                throw new NotSupportedException("Blueprint should not be published.");

            // This clears any published state on the target so the saved blueprint stays
            // unpublished, matching the check on the artifact.
            if (content.HasPublishedVersion)
                _contentService.UnPublish(content);

            if (art.DraftVersion == null)
                throw new NotSupportedException("Blueprint must have a draft version.");

            // Properties are mapped against CompositionPropertyTypes, so properties inherited from
            // compositions are included along with the type's own.
            MapProperties(content, contentType.CompositionPropertyTypes, art.DraftVersion.Properties);
            MapTemplate(content, art.DraftVersion.Template);
            // UpdateDate is set last, just before the save, so the source date replaces the
            // temporary value from pass 3.
            content.UpdateDate = art.DraftVersion.UpdateDate;

            _contentService.SaveBlueprint(content);
        }

        private void MapTemplate(IContent content, GuidUdi artTemplate)
        {
            if (artTemplate == null) return;

            var template = _fileService.GetTemplate(artTemplate.Guid);
            if (template == null)
                throw new EnvironmentException("Could not find template."); // customize the message

            content.Template = template;
        }

        /// <inheritdoc />
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            // This range covers every blueprint of one content type and is selected by the content
            // type's Guid. The selector is not checked.
            if (range.EntityType == "document-type-blueprints")
            {
                // this one is specific to this service connector, it needs to handle the corresponding UDI type
                // needed only if the service connector supports 'infinite' ranges
                var ct = _contentTypeService.GetContentType(((GuidUdi)range.Udi).Guid);
                var all = _contentService.GetBlueprintsForContentTypes(ct.Id);

                foreach (var c in all)
                    udis.Add(c.GetUdi());
            }
            else if (range.Udi.IsRoot)
            {
                // needed only if the service connector supports root document-blueprint UDIs eg for "Deploy all"
                EnsureSelector(range, ValidOpenSelectors);

                // Calling with no content type id returns blueprints of every content type, which
                // serves the root "deploy all" range.
                var all = _contentService.GetBlueprintsForContentTypes(); // no content type = all

                foreach (var c in all)
                    udis.Add(c.GetUdi());
            }
            else
            {
                // throw if r.Id is not a guid

                var blueprint = _contentService.GetBlueprintById(((GuidUdi)range.Udi).Guid);
                // A blueprint that no longer exists adds nothing instead of throwing.
                if (blueprint == null) return;

                switch (range.Selector)
                {
                    case "this":
                        udis.Add(blueprint.GetUdi());
                        break;
                    case "this-and-children": // unsupported
                    case "this-and-descendants": // unsupported
                    case "children": // unsupported
                    case "descendants": // unsupported
                        // Blueprints form no tree, so child and descendant selectors are refused
                        // for a single blueprint even though the root range accepts them.
                        throw new NotSupportedException($"panic: Unsupported selector: '{range.Selector}'.");
                    default:
                        throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
                }

                // etc - that really depends on the service being deployed
                // here, we think of a folder as a single piece of content,
                // but we could want to explode them and deploy their content
                // individually, though we would need a strategy to ensure they
                // get deployed in correct order
            }
        }

        /// <inheritdoc/>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (entityType == "document-type-blueprints")
            {
                // this one is specific to this service connector, it needs to handle the corresponding UDI type
                // needed only if the service connector supports 'infinite' ranges
                return GetRangeForContentType(sid, selector);
            }

            // sid is an integer id here, not a Guid, and the GetRange overload that takes a UDI
            // handles Guids.
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            // -1 is used by DeployController.GetEnvironmentFinalFile to get the whole range
            // prob. should use a proper entity to represent the root - not -1 and not the ct
            if (id == -1)
            {
                // needed only if the service connector supports root UDIs - deny returning a root document-blueprint UDI if it does not make sense
                EnsureSelector(selector, ValidOpenSelectors);

                // A root document-blueprint UDI with the open name stands for all blueprints;
                // Explode expands it through the root branch.
                return new NamedUdiRange(Udi.Create("document-blueprint"), OpenUdiName, selector);
            }

            var blueprint = _contentService.GetBlueprintById(id);
            if (blueprint == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(blueprint, "this");
        }

        private NamedUdiRange GetRangeForContentType(string sid, string selector)
        {
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            // in that case, 'infinite' makes no sense - we'd want to open all document-blueprints?
            if (id == -1)
                throw new ArgumentException("Identifier cannot be -1.", nameof(sid));

            // Only positive ids reach this line, because -1 is rejected above.
            var ct = _contentTypeService.GetContentType(id); // GetContentType(GetById?) cannot work with -1, must use GetAllContentTypes
            if (ct == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return new NamedUdiRange(
                new GuidUdi("document-type-blueprints", ct.Key),
                ct.Name,
                "this"); // selection of 'children' makes no sense - it's like a folder, has no content
        }

        /// <inheritdoc/>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                // needed only if the service connector supports root UDIs and wants to limit what is returned - refer to Subtype and Subnode samples
                EnsureSelector(selector, ValidOpenSelectors);

                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var blueprint = _contentService.GetBlueprintById(udi.Guid);
            if (blueprint == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(blueprint, "this");
        }

        private static NamedUdiRange GetRange(IContent e, string selector)
        {
            return new NamedUdiRange(
                e.GetUdi(),
                e.Name,
                selector);
        }

        protected override IContentTypeComposition GetContentType(IContent content)
        {
            return content.ContentType;
        }

        protected override IContent GetContent(int id)
        {
            return _contentService.GetBlueprintById(id);
        }
    }
}
