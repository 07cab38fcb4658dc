/*
 * Turns document types into deploy artifacts and back. GetArtifact maps a content type through the
 * base Map step, then adds its allowed and default templates as UDIs. Pass2 resolves those UDIs to
 * existing templates on the receiving side. The support overrides give the base class its lookup,
 * create, move and save steps through the content type service. Explode and GetRange turn a UDI
 * and selector into document type UDIs or a named range, with the root UDI standing for all
 * document types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Registers the document-type entity with GUID UDIs, and ties the base connector to
    /// DocumentTypeArtifact and IContentType.
    /// </summary>
    [UdiDefinition("document-type", UdiType.GuidUdi)]
    public class DocumentTypeConnector : ContentTypeConnectorBase<DocumentTypeArtifact, IContentType>
    {
        private readonly IContentTypeService _contentTypeService;
        private readonly IFileService _fileService;

        /// <summary>
        /// Both services are null-checked here, while dataTypeService and containerHelper are
        /// handed to the base constructor without a check in this method.
        /// </summary>
        public DocumentTypeConnector(IContentTypeService contentTypeService, IDataTypeService dataTypeService, IFileService fileService,
            ContainerConnectorHelper containerHelper)
            : base(dataTypeService, containerHelper)
        {
            if (contentTypeService == null) throw new ArgumentNullException("contentTypeService");
            if (fileService == null) throw new ArgumentNullException("fileService");
            _contentTypeService = contentTypeService;
            _fileService = fileService;
        }
        
        /// <summary>
        /// Accepts only an IContentType; any other object throws InvalidEntityTypeException naming
        /// its runtime type, and the UDI is read from the entity itself.
        /// </summary>
        public override DocumentTypeArtifact GetArtifact(object o)
        {
            if (!(o is IContentType contentType))
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            var udi = contentType.GetUdi();
            return GetArtifact(udi, contentType);
        }

        /// <summary>
        /// The UDI's type goes through EnsureType before the lookup; a GUID with no matching
        /// document type returns null rather than throwing.
        /// </summary>
        public override DocumentTypeArtifact GetArtifact(GuidUdi udi)
        {
            EnsureType(udi);

            var contentType = _contentTypeService.GetContentType(udi.Guid);
            return contentType == null ? null : GetArtifact(udi, contentType);
        }
        
        /// <summary>
        /// After base.Pass2, replaces the allowed templates wholesale and then sets or clears the
        /// default template, so templates must already exist on this side before a document type
        /// that references them is deployed.
        /// </summary>
        protected override void Pass2(DeployState state)
        {
            base.Pass2(state);

            // setup templates
            var art = state.Artifact;
            var contentType = state.Entity;
            contentType.AllowedTemplates = art.AllowedTemplates.Select(x =>
            {
                // Each allowed template reference must be a template UDI; a template that is not
                // found aborts the whole assignment with EnvironmentException naming the document
                // type, rather than being skipped.
                x.EnsureType("template");
                var template = _fileService.GetTemplate(x.Guid);
                if (template == null)
                {
                    throw new EnvironmentException($"Template {x.Guid} not found! This template is listed as an allowed template on document type {contentType.Name} with id: {contentType.Id}, and guid: {contentType.Key}");
                }

                return template;
            }).WhereNotNull().ToArray();

            if (art.DefaultTemplate != null)
            {
                art.DefaultTemplate.EnsureType("template");
                var template = _fileService.GetTemplate(art.DefaultTemplate.Guid);
                if (template == null)
                {
                    throw new EnvironmentException($"Template {art.DefaultTemplate.Guid} not found! This template is listed as default template on document type {contentType.Name} with id: {contentType.Id}, and guid: {contentType.Key}");
                }

                contentType.SetDefaultTemplate(template);
            }
            else
            {
                // A null default in the artifact clears any default the target document type had,
                // so the target ends up matching the artifact.
                contentType.SetDefaultTemplate(null);
            }
        }
        
        /// <summary>
        /// Order matters: Map fills the shared content type data and collects its dependencies into
        /// deps, template dependencies are appended, and only then is deps copied to
        /// artifact.Dependencies, so anything added to deps afterwards would be lost.
        /// </summary>
        private DocumentTypeArtifact GetArtifact(GuidUdi udi, IContentType contentType)
        {
            var artifact = new DocumentTypeArtifact(udi);
            var deps = new ArtifactDependencyCollection();
            Map(artifact, contentType, deps);

            // Allowed templates must be sorted by key as Umbraco does not guarantee
            // stable ordering, it depends on how phases for cache refresher notifications
            // are processed.
            var allowedTemplates = contentType.AllowedTemplates
                    .OrderBy(x => x.Key).ToArray();
            artifact.AllowedTemplates = allowedTemplates.Select(x => x.GetUdi()).ToArray();
            // Each allowed template becomes a dependency in Match mode, in the same key-sorted
            // order used for AllowedTemplates.
            foreach (var dep in allowedTemplates.Select(x => new ArtifactDependency(x.GetUdi(), true, ArtifactDependencyMode.Match)))
                deps.Add(dep);

            // The default template is recorded on the artifact but not added to deps here; when it
            // is null, DefaultTemplate on the artifact is left unset.
            var defaultTemplate = contentType.DefaultTemplate;
            if (defaultTemplate != null)
                artifact.DefaultTemplate = defaultTemplate.GetUdi();

            artifact.Dependencies = deps.ToArray();

            return artifact;
        }

        #region Support

        /// <summary>
        /// These entity types let the base class build UDIs for document types and for their
        /// folders.
        /// </summary>
        protected override string ContentTypeEntityType => Constants.UdiEntityType.DocumentType;
        protected override string ContainerEntityType => Constants.UdiEntityType.DocumentTypeContainer;

        protected override IContentType GetContentType(int id)
        {
            return _contentTypeService.GetContentType(id);
        }

        protected override IContentType GetContentType(Guid id)
        {
            return _contentTypeService.GetContentType(id);
        }

        protected override IContentType GetContentType(string alias)
        {
            return _contentTypeService.GetContentType(alias);
        }

        /// <summary>
        /// Creates an unsaved content type under parentId; it is persisted only through
        /// SaveContentType.
        /// </summary>
        protected override IContentType CreateContentType(int parentId)
        {
            return new ContentType(parentId);
        }

        protected override void MoveContentType(IContentType contentType, int containerId)
        {
            _contentTypeService.MoveContentType(contentType, containerId);
        }

        protected override void SaveContentType(IContentType contentType)
        {
            _contentTypeService.Save(contentType);
        }

        #endregion

        #region Dependencies & Mapping / Explode

        /// <summary>
        /// The root UDI takes only an open selector and adds every document type. A GUID whose
        /// document type is not found adds nothing and does not throw. For example, type A with
        /// children B and C and selector this-and-children adds A, B, C.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);

            if (range.Udi.IsRoot)
            {
                EnsureSelector(range.Selector, ValidOpenSelectors);

                udis.AddRange(_contentTypeService.GetAllContentTypes()
                    .Select(e => e.GetUdi()));

                return;
            }

            var contentType = _contentTypeService.GetContentType(((GuidUdi)range.Udi).Guid);
            if (contentType == null)
                return;

            switch (range.Selector)
            {
                case "this":
                    udis.Add(contentType.GetUdi());
                    return;
                case "this-and-children":
                    udis.Add(contentType.GetUdi());
                    udis.AddRange(_contentTypeService.GetContentTypeChildren(contentType.Id)
                        .Select(x => x.GetUdi()));
                    return;
                case "this-and-descendants":
                    udis.Add(contentType.GetUdi());
                    ExplodeDescendants(contentType, udis);
                    return;
                case "children":
                    udis.AddRange(_contentTypeService.GetContentTypeChildren(contentType.Id)
                        .Select(x => x.GetUdi()));
                    return;
                case "descendants":
                    ExplodeDescendants(contentType, udis);
                    return;
                default:
                    // Any selector other than the five handled above is an error.
                    throw new InvalidOperationException($"panic: Unknown selector: '{range.Selector}'.");
            }
        }

        /// <summary>
        /// Walks the tree breadth first, fetching the children of each dequeued type. For example,
        /// if e has children B and C and B has child D, udis receives B, C, D in that order; e
        /// itself is not added.
        /// </summary>
        private void ExplodeDescendants(IContentType e, List<Udi> udis)
        {
            var ids = new Queue<IContentType>();

            foreach (var child in _contentTypeService.GetContentTypeChildren(e.Id))
            {
                ids.Enqueue(child);
            }

            while (ids.Count > 0)
            {
                var id = ids.Dequeue();
                udis.Add(id.GetUdi());

                foreach (var child in _contentTypeService.GetContentTypeChildren(id.Id))
                {
                    ids.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Display name for ranges built on the root UDI.
        /// </summary>
        private const string OpenUdiName = "ALL DOCUMENT TYPES";

        /// <summary>
        /// sid must parse as an integer. The value -1 means the root and yields an open range named
        /// OpenUdiName, checked against ValidOpenSelectors. Any other id must match an existing
        /// document type. For example, sid "abc" throws ArgumentException, and sid "-1" with
        /// "descendants" returns the open range.
        /// </summary>
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            if (!int.TryParse(sid, out var id))
                throw new ArgumentException("Invalid identifier.", nameof(sid));

            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create(ContentTypeEntityType), OpenUdiName, selector);
            }

            var e = _contentTypeService.GetContentType(id);
            if (e == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(sid));

            return GetRange(e, selector);
        }

        /// <summary>
        /// The only selectors allowed on the root UDI, shared by Explode and both GetRange
        /// overloads.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = { "this-and-descendants", "descendants" };

        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            var e = _contentTypeService.GetContentType(udi.Guid);
            if (e == null)
                throw new ArgumentException("Could not find an entity with the specified identifier.", nameof(udi));

            return GetRange(e, selector);
        }

        /// <summary>
        /// Ranges for a real document type use its UDI and name, and pass the selector through
        /// without checking it here.
        /// </summary>
        private static NamedUdiRange GetRange(IContentType e, string selector)
        {
            return new NamedUdiRange(e.GetUdi(), e.Name, selector);
        }

        #endregion

        #region Compare

        /// <summary>
        /// A missing artifact on either side is always reported as a difference. Equal checksums
        /// return true. When the checksums differ and differences is null, false is returned
        /// without detail. Otherwise template checks and base.Compare append readable differences.
        /// </summary>
        public override bool Compare(DocumentTypeArtifact art1, DocumentTypeArtifact art2, ICollection<Difference> differences = null)
        {
            if (art1 == null || art2 == null)
            {
                if (differences != null)
                    differences.Add(new Difference(string.Format("Document type does not exist in {0} environment.", art1 == null ? "source" : "target")));
                return false;
            }

            var same = art1.Checksum == art2.Checksum;
            if (same || differences == null)
                return same;

            if (art1.DefaultTemplate != art2.DefaultTemplate)
                differences.Add(new Difference("Default template is different."));
            // Allowed templates are compared by count plus membership, so [A, B] and [B, A] are
            // treated as equal.
            if (art1.AllowedTemplates.Count() != art2.AllowedTemplates.Count() || art1.AllowedTemplates.Any(x => !art2.AllowedTemplates.Contains(x)))
                differences.Add(new Difference("Allowed templates are different."));

            base.Compare(art1, art2, differences);

            // always return false, the artifact checksum is based on properties that
            // are different in every environment (eg Id) - comparing per property is
            // not accurate - don't return true though else it would skip the checksum
            return false;
        }

        #endregion
    }
}
