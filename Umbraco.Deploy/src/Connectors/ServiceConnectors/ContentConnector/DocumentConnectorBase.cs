using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Deploy;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.Content;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentConnector
{
    /// <summary>
    /// Provides a base class for document connectors.
    /// </summary>
    public abstract class DocumentConnectorBase : ContentConnectorBase<DocumentArtifact, IContent>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentConnectorBase"/> class.
        /// </summary>
        protected DocumentConnectorBase(IContentService contentService, IContentTypeService contentTypeService, IMediaTypeService mediaTypeService, IFileService fileService, IUserService userService, ValueConnectorCollection valueConnectors, ILocalizationService localizationService)
            : base(valueConnectors, userService, contentTypeService, mediaTypeService, localizationService)
        {
            // Both services are kept only for the derived connectors and the template helpers
            // below; the base constructor receives the remaining services.
            ContentService = contentService;
            FileService = fileService;
        }

        /// <summary>
        /// Gets the <see cref="IContentService"/>.
        /// </summary>
        protected IContentService ContentService { get; }

        /// <summary>
        /// Gets the <see cref="IFileService"/>.
        /// </summary>
        protected IFileService FileService { get; }

        /// <inheritdoc />
        [Obsolete("Inherit from DocumentConnectorBase2 and override the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        public override DocumentArtifact GetArtifact(object o)
        {
            // Any entity that is not an IContent, including a non-content object passed in by
            // mistake, is rejected with InvalidEntityTypeException before a udi is built from it.
            var content = o as IContent;
            if (content == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            // The udi is taken from the content itself, so the artifact is always keyed by the
            // entity's own identity rather than by a caller-supplied one.
            return GetArtifact(content.GetUdi(), content);
        }

        /// <summary>
        /// Gets the artifact.
        /// </summary>
        /// <param name="udi">The artifact unique identifier.</param>
        /// <param name="content">The entity.</param>
        /// <returns>The artifact.</returns>
        [Obsolete("Inherit from DocumentConnectorBase2 and override the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        protected abstract DocumentArtifact GetArtifact(GuidUdi udi, IContent content);

        /// <summary>
        /// Updates an artifact with writer and version informations.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="art">The levels artifact.</param>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        protected void MapWriter(IContent content, DocumentArtifact art)
        {
            // The pass-through cache performs every user lookup directly, so this overload behaves
            // like the cached one without sharing results across calls.
            MapWriter(content, art, PassThroughCache.Instance);
        }

        /// <summary>
        /// Updates an artifact with writer and version informations.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="art">The levels artifact.</param>
        /// <param name="contextCache">The context cache.</param>
        protected void MapWriter(IContent content, DocumentArtifact art, IContextCache contextCache)
        {
            // set writer
            var user = contextCache.GetUserById(UserService, content.WriterId);
            // A writer id with no matching user leaves Writer null instead of failing, so the
            // artifact can still be exported.
            art.Writer = user?.Username;
        }

        /// <summary>
        /// Updates an artifact with the content's culture infos.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="art">The document artifact.</param>
        protected void MapCultureInfos(IContent content, DocumentArtifact art)
        {
            // One entry is added per culture already on the content; invariant content has no
            // culture infos and adds nothing here.
            foreach (var cultureInfo in content.CultureInfos.Values)
            {
                var documentCultureInfo = new DocumentArtifact.DocumentCultureInfo
                {
                    Culture = cultureInfo.Culture,
                    Date = cultureInfo.Date,
                    Value = cultureInfo.Name,
                };
                // Entries are appended, so calling this twice on the same artifact duplicates
                // every culture.
                art.CultureInfos.Add(documentCultureInfo);
            }

            // Published cultures are copied separately from the names because a culture can have a
            // name without being published.
            art.PublishedCultures = content.PublishedCultures;
        }

        /// <summary>
        /// Maps an artifact to create the version part of the artifact.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <param name="published">Whether this version is the published version.</param>
        /// <returns>The version part of the artifact.</returns>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        protected DocumentArtifact.DocumentVersion MapVersion(IContent content, ICollection<ArtifactDependency> dependencies, bool published)
        {
            // Delegates with the pass-through cache, so property value lookups run uncached.
            return MapVersion(content, dependencies, published, PassThroughCache.Instance);
        }

        /// <summary>
        /// Maps an artifact to create the version part of the artifact.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="dependencies">The dependencies.</param>
        /// <param name="published">Whether this version is the published version.</param>
        /// <returns>The version part of the artifact.</returns>
        /// <param name="contextCache">The context cache.</param>
        protected DocumentArtifact.DocumentVersion MapVersion(IContent content, ICollection<ArtifactDependency> dependencies, bool published, IContextCache contextCache)
        {
            var version = new DocumentArtifact.DocumentVersion();

            // Content without a template adds neither a template udi nor a dependency, and the
            // version's Template stays unset.
            if (HasTemplate(content))
                AddTemplateDependency(content, dependencies, version);

            // Property values are mapped into the same dependency collection, so the template and
            // every value's references end up in one list for the caller.
            version.Properties = MapArtifactProperties(content.Properties, dependencies, published, contextCache);
            version.UpdateDate = content.UpdateDate;

            return version;
        }

        private static bool HasTemplate(IContent content)
        {
            return content.TemplateId.HasValue;
        }

        private void AddTemplateDependency(IContent content, ICollection<ArtifactDependency> dependencies, DocumentArtifact.DocumentVersion version)
        {
            // the template udi is inserted directly into the artifact, and an
            // existence dependency is added for it.

            var template = FileService.GetTemplate(content.TemplateId.Value);
            // A template id that no longer resolves is skipped silently, leaving the version
            // without a template and no dependency for it.
            if (template == null)
                return; // just ignore
            version.Template = template.GetUdi();

            // this dependency only requires the template to exist.
            const bool ignoreIfNotSet = false; // will warn if missing
            // Exist mode only requires the template to be present on the target; its own content
            // is not compared.
            dependencies.Add(new ArtifactDependency(version.Template, ignoreIfNotSet, ArtifactDependencyMode.Exist));
        }

        /// <summary>
        /// Creates a new entity from an artifact.
        /// </summary>
        /// <param name="art">The artifact.</param>
        /// <param name="parent">The parent entity.</param>
        /// <returns>The new entity.</returns>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        protected IContent CreateContentFromArtifact(DocumentArtifact art, IContent parent = null)
        {
            // The pass-through cache makes the content type and creator lookups hit the services
            // each time.
            return CreateContentFromArtifact(PassThroughCache.Instance, art, parent);
        }

        /// <summary>
        /// Creates a new entity from an artifact.
        /// </summary>
        /// <param name="contextCache">The context cache.</param>
        /// <param name="art">The artifact.</param>
        /// <param name="parent">The parent entity.</param>
        /// <returns>The new entity.</returns>
        protected IContent CreateContentFromArtifact(IContextCache contextCache, DocumentArtifact art, IContent parent = null)
        {
            // The artifact must reference a document type; a udi of another entity type throws
            // before any lookup.
            art.ContentType.EnsureType(Constants.UdiEntityType.DocumentType);

            var contentType = contextCache.GetContentTypeByKey(ContentTypeService, art.ContentType.Guid);
            // A missing content type means the target environment lacks the schema, so creation
            // stops with an EnvironmentException instead of building a partial page.
            if (contentType == null)
                throw new EnvironmentException($"Could not get content type with id {art.ContentType.Guid}.");

            // Without a parent the new page is created under the root id -1.
            var content = parent == null
                ? new Umbraco.Core.Models.Content(art.Name, Constants.System.Root, contentType)
                : new Umbraco.Core.Models.Content(art.Name, parent, contentType);
            // The key is copied so the rebuilt page keeps the same identity, and the same udi, as
            // the source.
            content.Key = art.Key;

            var user = contextCache.GetUserByUsername(UserService, art.Creator);
            // An unknown creator falls back to user id 0 rather than failing the import.
            content.CreatorId = user?.Id ?? 0;

            content.CreateDate = art.CreateDate;
            // UpdateDate is set to the creation date; later mapping of a version can overwrite it.
            content.UpdateDate = art.CreateDate;

            // Culture names are set last because the content must already exist with its type
            // before names can be assigned per culture.
            SetCultureInfos(art, content);

            return content;
        }

        /// <summary>
        /// Sets the cultureInfos on an IContent based on the given artifact.
        /// </summary>
        /// <param name="art">The artifact.</param>
        /// <param name="content">The content.</param>
        protected static void SetCultureInfos(DocumentArtifact art, IContent content)
        {
            // Each stored name is set under its own culture; an artifact with no culture infos
            // leaves the content unchanged.
            foreach (var cultureInfos in art.CultureInfos)
                content.SetCultureName(cultureInfos.Value, cultureInfos.Culture);
        }

        /// <summary>
        /// Updates a document with the artifact's common values.
        /// </summary>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        protected void MapCommonDocumentProperties(DocumentArtifact art, IContent content)
        {
            // Delegates with the pass-through cache, so the writer lookup is uncached.
            MapCommonDocumentProperties(art, content, PassThroughCache.Instance);
        }

        /// <summary>
        /// Updates a document with the artifact's common values.
        /// </summary>
        protected void MapCommonDocumentProperties(DocumentArtifact art, IContent content, IContextCache contextCache)
        {
            content.Name = art.Name;
            content.SortOrder = art.SortOrder;

            var user = contextCache.GetUserByUsername(UserService, art.Writer);
            // An unknown or null writer username falls back to user id 0.
            content.WriterId = user?.Id ?? 0;
        }

        /// <summary>
        /// Updates a document with the artifact's template.
        /// </summary>
        protected void MapTemplate(IContent content, GuidUdi artTemplate)
        {
            // A null template udi clears the content's template, so a page without a template on
            // the source loses it on the target too.
            if (artTemplate == null)
            {
                content.TemplateId = null;
                return;
            }

            var template = FileService.GetTemplate(artTemplate.Guid);
            // Unlike export, import fails when the template is absent, since the Exist dependency
            // should already have ensured it is present.
            if (template == null)
                throw new EnvironmentException("Could not find template.");

            content.TemplateId = template.Id;
        }
    }
}
