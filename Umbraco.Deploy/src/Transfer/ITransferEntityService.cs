using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Core.Strings;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Transfer
{
    /// <summary>
    /// Follows the TryParse pattern: the return value reports success, and entityId is set by the
    /// out parameter either way.
    /// </summary>
    public delegate bool TryParseEntityIdFromNodeIdDelegate(string nodeId, out Guid entityId);

    /// <summary>
    /// Registry of the entity types that can be transferred from back office tree menus.
    /// </summary>
    public interface ITransferEntityService
    {
        /// <summary>
        /// Maps each registered entity type to its display name.
        /// </summary>
        IDictionary<string, string> GetEntityTypeToNameMap();
        /// <summary>
        /// The three optional delegates may be null; lookups then rely on tree alias and entity
        /// type alone.
        /// </summary>
        void RegisterTransferEntityType(string entityType, string name, DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity, string treeAlias, Func<string, bool> matchesRoutePath = null, Func<string, bool> matchesNodeId = null, TryParseEntityIdFromNodeIdDelegate tryParseEntityIdFromNodeId = null);

        /// <summary>
        /// Gets the resgisstered entity details fora particular rest route path with the specified tree alias
        /// </summary>
        /// <param name="treeAlias">The tree alias.</param>
        /// <param name="routePath">The route path.</param>
        /// <returns>
        /// The <see cref="DeployRegisteredEntityTypeDetail"/>.
        /// </returns>
        /// <remarks>
        /// First tries to match on the route path, then matches on NodeId
        /// </remarks>
        DeployRegisteredEntityTypeDetail GetRegisteredEntityTypeDetailForTreeMenu(string treeAlias, string routePath);

        /// <summary>
        /// Looks up the registration of a single entity type.
        /// </summary>
        DeployRegisteredEntityTypeDetail GetRegisteredEntityDetail(string entityType);
    }
}
