using System;
using System.Collections.Generic;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Transfer
{
    /// <summary>
    /// Registration writes into static lists on DeployConstants, so every call changes process-wide
    /// state and repeat calls for the same entity type are ignored.
    /// </summary>
    public static class TransferEntityServiceExtensions
    {
        /// <summary>
        /// Registers an entity type, with a specified tree, for transfer, which will make it possible to select entities of that type in the manifest builder tree UI.
        /// </summary>
        /// <param name="transferEntityService">The transfer entity service.</param>
        /// <param name="entityType">The entity typealias.</param>
        /// <param name="name">The display name.</param>
        /// <param name="options">The options.</param>
        /// <param name="isUmbracoEntity">A value indicating whether the entity is an Umbraco entity.</param>
        /// <param name="treeAlias">The name of the tree used to list entities.</param>
        /// <param name="matchesRoutePath">A function indicating whether an Umbraco tree route path matches this entity type.</param>
        /// <param name="matchesNodeId">A function indicating whether an Umbraco tree node id matches this entity type.</param>
        /// <param name="tryParseEntityIdFromNodeId">A function that converts the Umbraco tree node id into a transfer entity id.</param>
        /// <param name="remoteTree">The optional remote tree details.</param>
        [Obsolete("Please use the generic method with all parameters. This method will be removed in a future version.")]
        public static void RegisterTransferEntityType(this ITransferEntityService transferEntityService, string entityType, string name,
            DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity, string treeAlias,
            Func<string, bool> matchesRoutePath = null,
            Func<string, bool> matchesNodeId = null,
            TryParseEntityIdFromNodeIdDelegate tryParseEntityIdFromNodeId = null,
            DeployRegisteredEntityTypeDetail.RemoteTreeDetail remoteTree = null)
        {
                // Forwards with T as object and no entities getter, so types registered through
                // this overload have no way to list all their entities.
                RegisterTransferEntityType<object>(transferEntityService, entityType, name, options, isUmbracoEntity, treeAlias,
                matchesRoutePath, matchesNodeId, tryParseEntityIdFromNodeId, remoteTree, null);
        }

        /// <summary>
        /// Registers an entity type, with a specified tree, for transfer, which will make it possible to select entities of that type in the manifest builder tree UI.
        /// </summary>
        /// <param name="transferEntityService">The transfer entity service.</param>
        /// <param name="entityType">The entity typealias.</param>
        /// <param name="name">The display name.</param>
        /// <param name="options">The options.</param>
        /// <param name="isUmbracoEntity">A value indicating whether the entity is an Umbraco entity.</param>
        /// <param name="treeAlias">The name of the tree used to list entities.</param>
        /// <param name="matchesRoutePath">A function indicating whether an Umbraco tree route path matches this entity type.</param>
        /// <param name="matchesNodeId">A function indicating whether an Umbraco tree node id matches this entity type.</param>
        /// <param name="tryParseEntityIdFromNodeId">A function that converts the Umbraco tree node id into a transfer entity id.</param>
        /// <param name="remoteTree">The optional remote tree details.</param>
        /// <param name="entitiesGetter">A function that returns all entities.</param>
        /// <typeparam name="T">The entity type CLR type.</typeparam>
        public static void RegisterTransferEntityType<T>(this ITransferEntityService transferEntityService, string entityType, string name,
            DeployRegisteredEntityTypeDetailOptions options, bool isUmbracoEntity, string treeAlias,
            Func<string, bool> matchesRoutePath = null,
            Func<string, bool> matchesNodeId = null,
            TryParseEntityIdFromNodeIdDelegate tryParseEntityIdFromNodeId = null,
            DeployRegisteredEntityTypeDetail.RemoteTreeDetail remoteTree = null,
            Func<IEnumerable<T>> entitiesGetter = null)
            where T: class
        {
            // Register the available entity types used in nice select UIs if not already registered.
            if (!DeployConstants.DeployValidEntityTypes.ContainsEntityType(entityType))
            {
                // A null matcher is replaced by one that accepts every route path or node id, and
                // a null parser falls back to reading the node id as a Guid. For example, a node
                // id that is not a Guid yields false from the fallback parser.
                DeployConstants.DeployValidEntityTypes.Add(
                    DeployRegisteredEntityTypeDetail.WithTree(entityType, name,
                        options, isUmbracoEntity, treeAlias,
                        matchesRoutePath ?? (routePath => true),
                        matchesNodeId ?? (nodeId => true),
                        tryParseEntityIdFromNodeId ?? ((string nodeId, out Guid id) => Guid.TryParse(nodeId, out id)),
                        remoteTree, entitiesGetter));
            }

            // Register valid entity types used in commands
            if (options.SupportsRestore && !DeployConstants.RestoreSelectEntityTypes.Contains(entityType))
            {
                // Each of the three lists is checked separately, so a type already in the valid
                // list can still be added here by a later call whose options support restore.
                DeployConstants.RestoreSelectEntityTypes.Add(entityType);
            }

            // PermittedToRestore is checked independently of SupportsRestore, so a type can land
            // in either restore list without the other.
            if (options.PermittedToRestore && !DeployConstants.RestoreDeployEntityTypes.Contains(entityType))
            {
                DeployConstants.RestoreDeployEntityTypes.Add(entityType);
            }
        }
    }
}
