using System;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.Content;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentConnector
{
    /// <summary>
    /// Provides a base class for document connectors, where we still have to look up the content and content type.
    /// </summary>
    public abstract class DocumentConnectorBase2 : DocumentConnectorBase, IServiceConnector2
    {
        /// <summary>
        /// Only forwards its services; the cache-aware overloads below are all abstract and must be
        /// supplied by derived connectors.
        /// </summary>
        protected DocumentConnectorBase2(IContentService contentService, IContentTypeService contentTypeService, IMediaTypeService mediaTypeService, IFileService fileService, IUserService userService, ValueConnectorCollection valueConnectors, ILocalizationService localizationService)
            : base(contentService, contentTypeService, mediaTypeService, fileService, userService, valueConnectors, localizationService)
        { }

        #region Getting an IContentTypeComposition from an IContent

        /// <summary>
        /// Gets the content type for a content.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <returns>The content's content type.</returns>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        protected sealed override IContentTypeComposition GetContentType(IContent content)
        {
            // Sealed so derived classes can only implement the cache-aware overload; old callers
            // reach it through the pass-through cache.
            return GetContentType(content, PassThroughCache.Instance);
        }

        /// <summary>
        /// Gets the content type for a content.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The content's content type.</returns>
        protected abstract IContentTypeComposition GetContentType(IContent content, IContextCache contextCache);

        #endregion

        #region Content

        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        protected sealed override IContent GetContent(int id)
        {
            // Sealed for the same reason: the legacy id lookup is routed to the abstract
            // cache-aware version.
            return GetContent(id, PassThroughCache.Instance);
        }

        /// <summary>
        /// Gets the content for an identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The content.</returns>
        protected abstract IContent GetContent(int id, IContextCache contextCache);

        #endregion

        #region Artifacts

        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        public sealed override DocumentArtifact GetArtifact(GuidUdi udi)
        {
            // Legacy callers get uncached lookups by delegating with the pass-through cache.
            return GetArtifact(udi, PassThroughCache.Instance);
        }

        /// <inheritdoc />
        IArtifact IServiceConnector2.GetArtifact(Udi udi, IContextCache contextCache)
        {
            // A null udi is rejected before the type check, which would otherwise dereference it.
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            // The udi must be of this connector's entity type, which makes the cast to GuidUdi
            // below valid.
            EnsureType(udi);
            return GetArtifact((GuidUdi) udi, contextCache);
        }

        /// <summary>
        /// Gets the artifact.
        /// </summary>
        /// <param name="udi">The artifact udi.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The artifact corresponding to the udi.</returns>
        /// <remarks>Should return <c>null</c> if the artifact does not exist.</remarks>
        public abstract DocumentArtifact GetArtifact(GuidUdi udi, IContextCache contextCache);

        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        public sealed override DocumentArtifact GetArtifact(object o)
        {
            // Same type check as the base, repeated here because this override is sealed and
            // routes to the cache-aware overload.
            var content = o as IContent;
            if (content == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{o.GetType().FullName}\".");

            // Passes the pass-through cache so the legacy entry point ends at the same abstract
            // method as the cache-aware one.
            return GetArtifact(content.GetUdi(), content, PassThroughCache.Instance);
        }

        /// <inheritdoc />
        IArtifact IServiceConnector2.GetArtifact(object entity, IContextCache contextCache)
        {
            // The explicit interface implementation rejects non-content entities the same way as
            // the legacy entry point.
            var content = entity as IContent;
            if (content == null)
                throw new InvalidEntityTypeException($"Unexpected entity type \"{entity.GetType().FullName}\".");

            return GetArtifact(content.GetUdi(), content, contextCache);
        }

        /// <summary>
        /// Gets the artifact.
        /// </summary>
        /// <param name="udi">The artifact udi.</param>
        /// <param name="content">The entity.</param>
        /// <returns>The artifact corresponding to the udi.</returns>
        /// <remarks>Should return <c>null</c> if the artifact does not exist.</remarks>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.", false)]
        protected sealed override DocumentArtifact GetArtifact(GuidUdi udi, IContent content)
        {
            // Sealed so the legacy abstract overload from the base is satisfied here and derived
            // classes implement only the cache-aware one.
            return GetArtifact(udi, content, PassThroughCache.Instance);
        }

        /// <summary>
        /// Gets the artifact.
        /// </summary>
        /// <param name="udi">The artifact udi.</param>
        /// <param name="content">The entity.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The artifact corresponding to the udi.</returns>
        /// <remarks>Should return <c>null</c> if the artifact does not exist.</remarks>
        protected abstract DocumentArtifact GetArtifact(GuidUdi udi, IContent content, IContextCache contextCache);

        #endregion
    }
}
