/*
 * Moves grid cell value connectors onto cache-aware overloads. It seals the inherited cache-free
 * GetValue and SetValue so they forward to the abstract cache-aware versions with
 * PassThroughCache.Instance, leaving subclasses only the cache-aware ones to implement. Its
 * protected GetUdi and GetNodeId helpers resolve node ids and GUID keys through the supplied
 * IContextCache and the inherited entity service, returning null when a lookup fails.
 */
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.GridValue;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors
{
    public abstract class GridCellValueConnectorBase2 : GridCellValueConnectorBase, IGridCellValueConnector2
    {
        public abstract string GetValue(GridControl gridControl, ICollection<ArtifactDependency> dependencies, IContextCache contextCache);
        public abstract void SetValue(GridControl gridControl, IContextCache contextCache);

        [System.Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        protected GridCellValueConnectorBase2()
        { }

        protected GridCellValueConnectorBase2(IEntityService entityService, ILocalLinkParser localLinkParser)
            : base(entityService, localLinkParser)
        { }

        /// <summary>
        /// Sealed so that every call path, old or new, ends in the single cache-aware
        /// implementation a subclass provides.
        /// </summary>
        [System.Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override string GetValue(GridControl control, ICollection<ArtifactDependency> dependencies) =>
            GetValue(control, dependencies, PassThroughCache.Instance);

        [System.Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public sealed override void SetValue(GridControl control) =>
            SetValue(control, PassThroughCache.Instance);

        protected Udi GetUdi(int nodeId, UmbracoObjectTypes umbracoObjectType, IContextCache contextCache)
        {
            // The lookup goes through the context cache, which receives the entity service to
            // query, rather than calling EntityService itself.
            var attempt = contextCache.GetEntityKeyById(EntityService, nodeId, umbracoObjectType);
            return attempt.Success == false
                ? null
                : new GuidUdi(Constants.UdiEntityType.FromUmbracoObjectType(umbracoObjectType), attempt.Result);
        }

        /// <summary>
        /// Converts the entity type string to an object type and delegates, so the UDI's entity
        /// type comes from FromUmbracoObjectType here, unlike the cache-free base overload.
        /// </summary>
        protected Udi GetUdi(int nodeId, string entityType, IContextCache contextCache) =>
            GetUdi(nodeId, Constants.UdiEntityType.ToUmbracoObjectType(entityType), contextCache);

        protected int? GetNodeId(GuidUdi udi, IContextCache contextCache)
        {
            var attempt = contextCache.GetEntityIdByKey(EntityService, udi.Guid, Constants.UdiEntityType.ToUmbracoObjectType(udi.EntityType));
            return attempt.Success ? attempt.Result : (int?)null;
        }
    }
}
