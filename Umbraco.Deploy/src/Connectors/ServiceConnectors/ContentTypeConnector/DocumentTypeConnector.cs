using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.ContentType;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentTypeConnector
{
    /// <summary>
    /// Handles DocumentType.
    /// </summary>
    [UdiDefinition(Constants.UdiEntityType.DocumentType, UdiType.GuidUdi)]
    public class DocumentTypeConnector : ContentTypeConnectorBase2<DocumentTypeArtifact, IContentType>
    {
        /// <summary>
        /// Only these selectors are accepted when the root of all document types is selected, since
        /// the root itself is not an entity to include.
        /// </summary>
        private static readonly string[] ValidOpenSelectors =
        {
            "this-and-descendants",
            "descendants"
        };

        /// <summary>
        /// Display name for the range that covers the root of all document types.
        /// </summary>
        private const string OpenUdiName = "ALL DOCUMENT TYPES";

        private readonly IContentTypeService _contentTypeService;
        private readonly IFileService _fileService;

        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentTypeConnector" /> class.
        /// </summary>
        public DocumentTypeConnector(
            IContentTypeService contentTypeService,
            IDataTypeService dataTypeService,
            IFileService fileService,
            IContainerConnectorHelper containerHelper)
            : base(dataTypeService, containerHelper)
        {
            _contentTypeService = contentTypeService;
            _fileService = fileService;
        }

        #region GetArtifact

        /// <summary>
        /// Gets the artifact corresponding to the entity identified by its unique identifier.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The artifact corresponding to the entity identified by the unique identifier.</returns>
        /// <remarks>
        /// <para>Should return <c>null</c> if the entity does not exist.</para>
        /// <para>Should throw if anything wrong happens.</para>
        /// </remarks>
        public override DocumentTypeArtifact GetArtifact(object entity, IContextCache contextCache)
        {
            // Anything other than an IContentType throws rather than returning null; a null entity
            // would throw here when GetType is called.
            var contentType = entity as IContentType;
            if (contentType == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{entity.GetType().FullName}\".");

            return GetArtifact(contentType.GetUdi(), contentType, contextCache);
        }

        /// <summary>
        /// Gets the artifact corresponding to the entity identified by its unique identifier.
        /// </summary>
        /// <param name="udi">The unique identifier of the entity.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The artifact corresponding to the entity identified by the unique identifier.</returns>
        /// <remarks>
        /// <para>Should return <c>null</c> if the entity does not exist.</para>
        /// <para>Throws if anything wrong happens.</para>
        /// </remarks>
        public override DocumentTypeArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            // Throws unless the udi is a document type udi, before the service is queried.
            EnsureType(udi);
            var contentType = _contentTypeService.Get(udi.Guid); // cannot handle root anyways
            return contentType == null ? null : GetArtifact(udi, contentType, contextCache);
        }

        /// <summary>
        /// Processes the second pass, setting the allowed and default templates.
        /// </summary>
        /// <param name="state">The deploy state.</param>
        protected override void Pass2(DeployState state)
        {
            // Runs the base pass first so the entity and the rest of its definition are in place
            // before templates are assigned.
            base.Pass2(state);

            var artifact = state.Artifact;
            var contentType = state.Entity;

            // The allowed templates are replaced as a whole, not merged. Any missing template
            // aborts the import, so the WhereNotNull step never drops an entry.
            contentType.AllowedTemplates = artifact.AllowedTemplates
                .Select(x =>
                {
                    x.EnsureType(Constants.UdiEntityType.Template);
                    var template = _fileService.GetTemplate(x.Guid);
                    if (template == null)
                        throw new EnvironmentException($"Template {x.Guid} not found! This template is listed as an allowed template on document type {contentType.Name} with id: {contentType.Id}, and guid: {contentType.Key}");
                    return template;
                })
                .WhereNotNull()
                .ToArray();

            // With no default template in the artifact, the target's default is cleared, so it
            // mirrors the source.
            if (artifact.DefaultTemplate != null)
            {
                artifact.DefaultTemplate.EnsureType(Constants.UdiEntityType.Template);
                var defaultTemplate = _fileService.GetTemplate(artifact.DefaultTemplate.Guid);
                if (defaultTemplate == null)
                    throw new EnvironmentException($"Template {artifact.DefaultTemplate.Guid} not found! This template is listed as default template on document type {contentType.Name} with id: {contentType.Id}, and guid: {contentType.Key}");
                contentType.SetDefaultTemplate(defaultTemplate);
            }
            else
            {
                contentType.SetDefaultTemplate(null);
            }

            // The history cleanup policy is applied only after the templates, at the end of this
            // pass.
            UmbracoCmsCompatibility.SetHistoryCleanupPolicy(contentType, artifact.HistoryCleanup);
        }

        /// <summary>
        /// Builds the artifact and its dependency list together; the Dependencies property is set
        /// only after every template dependency has been added.
        /// </summary>
        private DocumentTypeArtifact GetArtifact(GuidUdi udi, IContentType contentType, IContextCache contextCache)
        {
            var artifact = new DocumentTypeArtifact(udi);
            var dependencies = new ArtifactDependencyCollection();

            Map(artifact, contentType, dependencies);

            // Sorted by key so the artifact keeps a stable order however the service returns the
            // templates; a stable order keeps the checksum stable when nothing has changed.
            var allowedTemplates = contentType.AllowedTemplates
                .OrderBy(x => x.Key)
                .ToArray();

            artifact.AllowedTemplates = allowedTemplates.Select(x => x.GetUdi()).ToArray();
            // Each allowed template becomes a dependency with mode Exist, so a template has to be
            // present on the target before Pass2 can resolve it.
            foreach (var dependency in allowedTemplates.Select(x => new ArtifactDependency(x.GetUdi(), true, ArtifactDependencyMode.Exist)))
                dependencies.Add(dependency);

            // The default template gets no dependency of its own here; Pass2 still throws if it is
            // missing on the target.
            var defaultTemplate = contentType.DefaultTemplate;
            if (defaultTemplate != null)
                artifact.DefaultTemplate = defaultTemplate.GetUdi();

            artifact.Dependencies = dependencies.ToArray();

            artifact.HistoryCleanup = UmbracoCmsCompatibility.GetHistoryCleanupPolicy(contentType);

            return artifact;
        }

        #endregion

        #region ServiceContext

        /// <summary>
        /// Gets the type of entities represented by ContentType connectors, as a string.
        /// </summary>
        protected override string ContentTypeEntityType => Constants.UdiEntityType.DocumentType;

        /// <summary>
        /// Gets the type of entities represented by Container connectors, as a string.
        /// </summary>
        protected override string ContainerEntityType => Constants.UdiEntityType.DocumentTypeContainer;

        /// <summary>
        /// Gets the content type identified by its identifier.
        /// </summary>
        /// <param name="id">The identifier of the entity.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The entity.</returns>
        /// <remarks>Handles published or unpublished.</remarks>
        protected override IContentType GetContentType(int id, IContextCache contextCache) => contextCache.GetContentTypeById(_contentTypeService, id);

        /// <summary>
        /// Gets the content type identified by its unique identifier.
        /// </summary>
        /// <param name="id">The unique identifier of the entity.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The entity.</returns>
        /// <remarks>Handles published or unpublished.</remarks>
        protected override IContentType GetContentType(Guid id, IContextCache contextCache) => contextCache.GetContentTypeByKey(_contentTypeService, id);

        /// <summary>
        /// Gets the content type identified by its alias.
        /// </summary>
        /// <param name="alias">The alias of the entity.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The entity, or null.</returns>
        protected override IContentType GetContentType(string alias, IContextCache contextCache) => contextCache.GetContentTypeByAlias(_contentTypeService, alias);

        /// <summary>
        /// Creates an IContentType.
        /// </summary>
        /// <param name="parentId">The parent identifier.</param>
        /// <returns>The content type.</returns>
        protected override IContentType CreateContentType(int parentId)
        {
            // The new type is created under the given parent id and is not saved here.
            return new ContentType(parentId);
        }

        /// <summary>
        /// Moves a content type.
        /// </summary>
        /// <param name="contentType">The content type.</param>
        /// <param name="containerId">The identifier of the container.</param>
        protected override void MoveContentType(IContentType contentType, int containerId)
        {
            _contentTypeService.Move(contentType, containerId);
        }

        /// <summary>
        /// Saves a content type.
        /// </summary>
        /// <param name="contentType">The content type.</param>
        protected override void SaveContentType(IContentType contentType)
        {
            _contentTypeService.Save(contentType);
        }

        #endregion

        #region Deploy

        /// <summary>
        /// Explodes a UdiRange into a set of Udis.
        /// </summary>
        /// <param name="range">The range.</param>
        /// <param name="udis">The set of Udis to add to.</param>
        /// <remarks>
        /// <para>Explodes a range like "udi://document-type/foobar/1234/this-and-descendants".</para>
        /// </remarks>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            // The udi type is checked before IsRoot is tested or the udi is cast to GuidUdi.
            EnsureType(range.Udi);

            // "opening" the entire document types level?
            if (range.Udi.IsRoot)
            {
                // The root range expands to every document type, in the order GetAll returns them;
                // any selector other than the open ones throws.
                EnsureSelector(range.Selector, ValidOpenSelectors);
                udis.AddRange(_contentTypeService.GetAll().Select(e => e.GetUdi()));
                return;
            }

            var guidUdi = (GuidUdi)range.Udi;

            // nothing else to know here ;)
            var entity = _contentTypeService.Get(guidUdi.Guid);
            // An unknown guid adds nothing and does not throw.
            if (entity == null) return;

            switch (range.Selector)
            {
                case UdiRange.SelectorThis:
                    udis.Add(entity.GetUdi());
                    break;
                case UdiRange.SelectorThisAndChildren:
                    udis.Add(entity.GetUdi());
                    // The goto reuses the children branch after the entity itself has been added.
                    goto case "children";
                case UdiRange.SelectorThisAndDescendants:
                    udis.Add(entity.GetUdi());
                    // The goto reuses the descendants branch after the entity itself has been
                    // added.
                    goto case "descendants";
                case UdiRange.SelectorChildren:
                    udis.AddRange(_contentTypeService.GetChildren(entity.Id).Select(x => x.GetUdi()));
                    break;
                case UdiRange.SelectorDescendants:
                    ExplodeDescendants(entity, udis);
                    break;
                default:
                    // throw, because this would be an Umbraco error
                    throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
            }
        }

        /// <summary>
        /// Walks the tree breadth first with a queue instead of recursion, so a deep hierarchy
        /// cannot overflow the stack. The starting entity itself is never added.
        /// </summary>
        private void ExplodeDescendants(IContentType e, List<Udi> udis)
        {
            var queue = new Queue<IContentType>();

            foreach (var child in _contentTypeService.GetChildren(e.Id))
                queue.Enqueue(child);
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();
                udis.Add(next.GetUdi());
                foreach (var child in _contentTypeService.GetChildren(next.Id))
                    queue.Enqueue(child);
            }
        }

        /// <summary>
        /// Gets the identifier range.
        /// </summary>
        /// <param name="entityType">The entity type as a string (see <see cref="Constants.UdiEntityType"/>).</param>
        /// <param name="sid">The entity identifier.</param>
        /// <param name="selector">The selector.</param>
        /// <returns>The range.</returns>
        /// <exception cref="ArgumentException">Thrown when the identifier is invalid or no entity has it.</exception>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // A sid that is not an integer throws; an id of -1 stands for the root of all document
            // types.
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            // The root has no entity to look up, so it is given the open name and only the open
            // selectors are allowed.
            if (id == Constants.System.Root)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(ContentTypeEntityType), OpenUdiName, selector);
            }

            var entity = _contentTypeService.Get(id);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(entity, selector);
        }

        /// <summary>
        /// Gets the identifier range.
        /// </summary>
        /// <param name="udi">The entity unique identifier.</param>
        /// <param name="selector">The selector.</param>
        /// <returns>The range.</returns>
        /// <exception cref="ArgumentException">Could not find an entity with the specified identifier.</exception>
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            // The type is checked before IsRoot is tested; a root udi is handled like the -1 id
            // above.
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var entity = _contentTypeService.Get(udi.Guid);
            if (entity == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(entity, selector);
        }

        private static NamedUdiRange GetRange(IContentType entity, string selector)
        {
            return new NamedUdiRange(entity.GetUdi(), entity.Name, selector);
        }

        /// <summary>
        /// Compares two artifacts.
        /// </summary>
        /// <param name="art1">The first artifact.</param>
        /// <param name="art2">The second artifact.</param>
        /// <param name="differences">A collection describing the differences.</param>
        /// <returns>A value indicating whether the artifacts are identical.</returns>
        /// <remarks>
        /// <para>Compares the definition, but not the identifiers.</para>
        /// <para>The artifact will need to be mapped anyway. Comparing the checksums would not be faster.</para>
        /// </remarks>
        public override bool Compare(DocumentTypeArtifact art1, DocumentTypeArtifact art2, ICollection<Difference> differences = null)
        {
            // A missing artifact on either side always counts as a difference. When both are null,
            // the message says it is missing in the source.
            if (art1 == null || art2 == null)
            {
                if (differences != null)
                    differences.Add(new Difference("Document type does not exist in " + (art1 == null ? "source" : "target") + " environment."));
                return false;
            }

            // Equal checksums mean identical, with no detail gathered. The same shortcut applies
            // when no differences collection is given, so the detailed comparison only runs when
            // there is a mismatch to explain.
            var equals = art1.Checksum == art2.Checksum;
            if (equals || differences == null)
                return equals;

            // that assumes comparison is called on artifacts of the same entity

            if (art1.DefaultTemplate != art2.DefaultTemplate)
                differences.Add(new Difference("Default template is different."));

            // Allowed templates are compared as sets by count and membership, so a different order
            // alone is not reported. Duplicates could make unequal lists look the same.
            if (art1.AllowedTemplates.Count() != art2.AllowedTemplates.Count()
                || art1.AllowedTemplates.Any(x => !art2.AllowedTemplates.Contains(x)))
                differences.Add(new Difference("Allowed templates are different."));

            // The base class adds its own differences for the shared parts of the definition.
            base.Compare(art1, art2, differences);

            // Always false at this point, because the checksums differed, even if no specific
            // difference was recorded.
            return false;
        }

        #endregion
    }
}
