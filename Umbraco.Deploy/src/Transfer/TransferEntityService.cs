/*
 * Reads and clears the entity type registry held in the static DeployConstants collections, so
 * every caller shares the same state. Name maps and lookups scan DeployValidEntityTypes in list
 * order, and clearing empties it together with the two restore type lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Deploy.Transfer
{

    internal class TransferEntityService : ITransferEntityService
    {
        public void RegisterTransferEntityType(
            string entityType,
            string name,
            DeployRegisteredEntityTypeDetailOptions options,
            bool isUmbracoEntity,
            string treeAlias,
            Func<string, bool> matchesRoutePath = null,
            Func<string, bool> matchesNodeId = null,
            TryParseEntityIdFromNodeIdDelegate tryParseEntityIdFromNodeId = null)
        {
            // Delegates to the generic overload with object as the type argument and null for its
            // last two arguments.
            this.RegisterTransferEntityType<object>(entityType, name, options, isUmbracoEntity, treeAlias, matchesRoutePath, matchesNodeId,
                tryParseEntityIdFromNodeId, null, null);

        }

        public IDictionary<string, string> GetEntityTypeToNameMap()
        {
            // ToDictionary throws ArgumentException if two details share an EntityType, compared
            // case-sensitively.
            var map = DeployConstants.DeployValidEntityTypes.ToDictionary(x => x.EntityType, x => x.Name);

            AddGroupingEntityTypesToMap(map);          

            return map;
        }

        private static void AddGroupingEntityTypesToMap(Dictionary<string, string> map)
        {
            foreach (var detail in DeployConstants.DeployValidEntityTypes.Where(x => x.GroupingEntityTypes.Any()))
            {
                foreach (var groupingEntityType in detail.GroupingEntityTypes)
                {
                    // Existing keys win, so a real entity type keeps its own name, and a grouping
                    // type listed by two details maps to the first detail's name.
                    if (!map.ContainsKey(groupingEntityType))
                        map.Add(groupingEntityType, detail.Name);
                }
            }
        }

        public DeployRegisteredEntityTypeDetail GetRegisteredEntityDetail(string entityType)
        {
            // Exact, case-sensitive match, unlike ContainsEntityType; returns null when nothing
            // matches.
            return DeployConstants.DeployValidEntityTypes.FirstOrDefault(x => x.EntityType == entityType);
        }

        public DeployRegisteredEntityTypeDetail GetRegisteredEntityTypeDetailForTreeMenu(string treeAlias, string routePath)
        {
            // The first detail in list order whose tree alias matches and whose route predicate
            // accepts the path is returned.
            return DeployConstants.DeployValidEntityTypes.FirstOrDefault(x => x.TreeAlias == treeAlias && x.MatchesRoutePath(routePath));
        }

        internal void ClearRegisteredEntityTypes()
        {
            DeployConstants.DeployValidEntityTypes.Clear();
            DeployConstants.RestoreSelectEntityTypes.Clear();
            DeployConstants.RestoreDeployEntityTypes.Clear();
        }
    }
}
