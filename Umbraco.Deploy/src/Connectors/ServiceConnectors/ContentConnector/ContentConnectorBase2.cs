/*
 * Adapts ContentConnectorBase to overloads that take an IContextCache. The old signatures are
 * sealed overrides that forward to the new abstract ones with PassThroughCache.Instance, so
 * subclasses implement only the cache-accepting methods. The IServiceConnector2 members are
 * explicit implementations that null-check their argument and forward to the public abstract
 * overloads.
 */
using System;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.Content;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentConnector
{
    public abstract class ContentConnectorBase2<TArtifact, TContent> : ContentConnectorBase<TArtifact, TContent>, IServiceConnector2
        where TArtifact : ContentArtifactBase
        where TContent : IContentBase
    {
        protected abstract IContentTypeComposition GetContentType(TContent content, IContextCache contextCache);
        protected abstract TContent GetContent(int id, IContextCache contextCache);

        protected ContentConnectorBase2(ValueConnectorCollection valueConnectors, IUserService userService, IContentTypeService contentTypeService, IMediaTypeService mediaTypeService, ILocalizationService localizationService)
            : base(valueConnectors, userService, contentTypeService, mediaTypeService, localizationService)
        { }

        /// <summary>
        /// The base MapToArtifact calls these parameterless-cache forms, so its parent and
        /// content-type lookups reach the subclass with PassThroughCache.Instance, not with the
        /// cache passed to MapToArtifact.
        /// </summary>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected sealed override IContentTypeComposition GetContentType(TContent content) => GetContentType(content, PassThroughCache.Instance);
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected sealed override TContent GetContent(int id) => GetContent(id, PassThroughCache.Instance);

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override TArtifact GetArtifact(GuidUdi udi) => GetArtifact(udi, PassThroughCache.Instance);
        IArtifact IServiceConnector2.GetArtifact(Udi udi, IContextCache contextCache)
        {
            // Checked first so a null udi raises ArgumentNullException before EnsureType or the
            // GuidUdi cast sees it.
            if (udi == null)
                throw new ArgumentNullException(nameof(udi));

            // EnsureType is called before the cast to GuidUdi.
            EnsureType(udi);
            return GetArtifact((GuidUdi)udi, contextCache);
        }

        public abstract TArtifact GetArtifact(GuidUdi udi, IContextCache contextCache);

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override TArtifact GetArtifact(object o) => GetArtifact(o, PassThroughCache.Instance);
        IArtifact IServiceConnector2.GetArtifact(object entity, IContextCache contextCache)
        {
            // Unlike the udi path, no type check follows; the entity goes straight to the abstract
            // overload.
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            return GetArtifact(entity, contextCache);
        }

        public abstract TArtifact GetArtifact(object entity, IContextCache contextCache);
    }
}
