/*
 * Holds the shared state for grid cell value connectors, an entity service and a local link
 * parser, and declares the cache-free GetValue and SetValue that subclasses must implement. Its
 * public helpers convert local links through the parser and map between integer node ids and
 * GUID-based UDIs by querying the entity service directly, without a context cache.
 * GridCellValueConnectorBase2 derives from it and seals the abstract members, so newer connectors
 * implement only the cache-aware overloads.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.GridValue;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors
{
    public abstract class GridCellValueConnectorBase : IGridCellValueConnector
    {
        public abstract bool IsConnector(string view);

        [Obsolete("Inherit from GridCellValueConnectorBase2 and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public abstract string GetValue(GridControl control, ICollection<ArtifactDependency> dependencies);

        [Obsolete("Inherit from GridCellValueConnectorBase2 and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public abstract void SetValue(GridControl control);

        protected IEntityService EntityService { get; }

        protected ILocalLinkParser LocalLinkParser { get; }

        /// <summary>
        /// Resolves both dependencies from the static Current service locator, so it only works
        /// once that container is set up.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        protected GridCellValueConnectorBase()
            : this(Current.Services.EntityService, Current.Factory.GetInstance<ILocalLinkParser>())
        { }

        protected GridCellValueConnectorBase(IEntityService entityService, ILocalLinkParser localLinkParser)
        {
            EntityService = entityService;
            LocalLinkParser = localLinkParser;
        }

        [Obsolete("Use LocalLinkParser.ToArtifact() accepting IContextCache instead. This method will be removed in a future version.")]
        public string ConvertNodeIdsToUdis(string value, ICollection<Udi> dependencies)
        {
            return LocalLinkParser.ToArtifact(value, dependencies);
        }

        [Obsolete("Use LocalLinkParser.FromArtifact() accepting IContextCache instead. This method will be removed in a future version.")]
        public string ConvertUdisToNodeIds(string value)
        {
            return LocalLinkParser.FromArtifact(value);
        }

        [Obsolete("Inherit from GridCellValueConnectorBase2 and use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public Udi GetUdi(int nodeId, UmbracoObjectTypes umbracoObjectType)
        {
            // A failed key lookup yields null instead of throwing, so callers must check the
            // result before using it.
            var attempt = EntityService.GetKey(nodeId, umbracoObjectType);
            return attempt.Success == false
                ? null
                : new GuidUdi(Constants.UdiEntityType.FromUmbracoObjectType(umbracoObjectType), attempt.Result);
        }

        [Obsolete("Inherit from GridCellValueConnectorBase2 and use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public Udi GetUdi(int nodeId, string entityType)
        {
            // The entity type string is converted to an object type only for the lookup, and the
            // UDI is built from the string as passed.
            var attempt = EntityService.GetKey(nodeId, Constants.UdiEntityType.ToUmbracoObjectType(entityType));
            return attempt.Success == false
                ? null
                : new GuidUdi(entityType, attempt.Result);
        }

        [Obsolete("Inherit from GridCellValueConnectorBase2 and use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public int? GetNodeId(GuidUdi udi)
        {
            // Looks up the integer id by the UDI's GUID and the object type derived from its
            // entity type, returning null when no entity matches.
            var attempt = EntityService.GetId(udi.Guid, Constants.UdiEntityType.ToUmbracoObjectType(udi.EntityType));
            return attempt.Success ? attempt.Result : (int?)null;
        }
    }
}
