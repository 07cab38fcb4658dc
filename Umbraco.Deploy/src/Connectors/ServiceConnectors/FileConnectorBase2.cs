/*
 * Adapts the file connector base to IServiceConnector2 so that artifact lookups carry an
 * IContextCache. The obsolete overloads without a cache are sealed and pass
 * PassThroughCache.Instance to the cache-aware overloads. Subclasses therefore implement only
 * GetArtifact(StringUdi, IContextCache). The explicit interface members check their arguments and
 * then delegate to the same public methods.
 */
using System;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <inheritdoc />
    /// <summary>
    /// Provides a base class to files service connectors.
    /// </summary>
    public abstract class FileConnectorBase2 : FileConnectorBase, IServiceConnector2
    {
        protected FileConnectorBase2(IFileTypeCollection fileTypes)
            : base(fileTypes)
        { }

        /// <summary>
        /// Every other GetArtifact overload in this class ends up here, whether directly or through
        /// the entity overload.
        /// </summary>
        public abstract FileArtifact GetArtifact(StringUdi udi, IContextCache contextCache);

        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override FileArtifact GetArtifact(StringUdi udi) => GetArtifact(udi, PassThroughCache.Instance);

        // explicit implementation for IServiceConnector2
        IArtifact IServiceConnector2.GetArtifact(Udi udi, IContextCache contextCache)
        {
            if (udi == null) throw new ArgumentNullException(nameof(udi));
            EnsureType(udi);
            return GetArtifact((StringUdi) udi, contextCache);
        }

        /// <inheritdoc />
        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override FileArtifact GetArtifact(object entity) => GetArtifact(entity, PassThroughCache.Instance);

        // explicit implementation for IServiceConnector2
        IArtifact IServiceConnector2.GetArtifact(object entity, IContextCache contextCache)
        {
            // The interface path throws on a null entity, while the public overload below returns
            // null for one.
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            return GetArtifact(entity, contextCache);
        }

        /// <inheritdoc />
        public virtual FileArtifact GetArtifact(object entity, IContextCache contextCache)
        {
            if (entity == null) return null;
            // The entity must be an IEntity whose udi is a StringUdi; anything else throws
            // NotSupportedException rather than returning null.
            if (!(entity is Umbraco.Core.Models.Entities.IEntity e))
                throw new NotSupportedException("Object is not an IEntity.");
            if (!(e.GetUdi() is StringUdi udi))
                throw new NotSupportedException("Udi is not a StringUdi.");
            return GetArtifact(udi, contextCache);
        }
    }
}
