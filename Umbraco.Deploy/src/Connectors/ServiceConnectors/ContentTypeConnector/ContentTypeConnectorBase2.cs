using System;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.ContentType;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.ContentTypeConnector
{
    /// <summary>
    /// Represents the base class for content type service connectors.
    /// </summary>
    /// <typeparam name="TArtifact">The type of the artifacts.</typeparam>
    /// <typeparam name="TContentType">An IContentTypeBase object.</typeparam>
    /// <remarks>Handles dependencies on data types and content types.</remarks>
    public abstract class ContentTypeConnectorBase2<TArtifact, TContentType> : ContentTypeConnectorBase<TArtifact, TContentType>, IServiceConnector2
        where TArtifact : ContentTypeArtifactBase
        where TContentType : class, IContentTypeComposition
    {
        /// <summary>
        /// Adds no state; every dependency is passed straight to the base connector.
        /// </summary>
        protected ContentTypeConnectorBase2(IDataTypeService dataTypeService, IContainerConnectorHelper containerHelper)
            : base(dataTypeService, containerHelper)
        { }

        #region GetArtifact

        /// <summary>
        /// Cache-aware lookup; the obsolete single-argument overload forwards here with a
        /// pass-through cache, so derived classes implement only this one.
        /// </summary>
        public abstract TArtifact GetArtifact(GuidUdi udi, IContextCache contextCache);

        /// <summary>
        /// Gets the artifact corresponding to the entity identified by its unique identifier.
        /// </summary>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override TArtifact GetArtifact(GuidUdi udi) => GetArtifact(udi, PassThroughCache.Instance);

        /// <summary>
        /// Explicit interface entry point taking a general Udi: null is rejected, the entity type
        /// is checked, and only then is the value cast to GuidUdi, so the cast cannot fail on a udi
        /// of the wrong type.
        /// </summary>
        IArtifact IServiceConnector2.GetArtifact(Udi udi, IContextCache contextCache)
        {
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            EnsureType(udi);
            return GetArtifact((GuidUdi)udi, contextCache);
        }

        /// <summary>
        /// Cache-aware lookup by entity; the obsolete overload below forwards here with a
        /// pass-through cache.
        /// </summary>
        public abstract TArtifact GetArtifact(object entity, IContextCache contextCache);

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override TArtifact GetArtifact(object entity) => GetArtifact(entity, PassThroughCache.Instance);

        /// <summary>
        /// Explicit interface entry point that rejects a null entity before dispatching to the
        /// typed overload.
        /// </summary>
        IArtifact IServiceConnector2.GetArtifact(object entity, IContextCache contextCache)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            return GetArtifact(entity, contextCache);
        }

        #endregion

        #region GetContentType

        /// <summary>
        /// Gets the content type identified by its identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The content type, or null.</returns>
        /// <remarks>Used by <c>GetRange</c>.</remarks>
        protected abstract TContentType GetContentType(int id, IContextCache contextCache);

        /// <summary>
        /// Sealed so derived classes cannot bypass the cache-aware overload; it always routes
        /// through the pass-through cache.
        /// </summary>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected sealed override TContentType GetContentType(int id) => GetContentType(id, PassThroughCache.Instance);

        /// <summary>
        /// Gets the content type identified by its unique identifier.
        /// </summary>
        /// <param name="id">The unique identifier.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The content type, or null.</returns>
        /// <remarks>Used by <c>Explode</c> so may include non-published items.</remarks>
        protected abstract TContentType GetContentType(Guid id, IContextCache contextCache);

        /// <summary>
        /// Sealed for the same reason: lookups by Guid always go through the cache-aware overload.
        /// </summary>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected sealed override TContentType GetContentType(Guid id) => GetContentType(id, PassThroughCache.Instance);

        /// <summary>
        /// Gets the content type identified by its alias.
        /// </summary>
        /// <param name="alias">The alias.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The content type, null if the alias could not be found.</returns>
        /// <remarks>Used by <c>GetArtifact</c> so must always be strict (absolute).</remarks>
        protected abstract TContentType GetContentType(string alias, IContextCache contextCache);

        /// <summary>
        /// Sealed for the same reason: lookups by alias always go through the cache-aware overload.
        /// </summary>
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        protected sealed override TContentType GetContentType(string alias) => GetContentType(alias, PassThroughCache.Instance);

        #endregion
    }
}
