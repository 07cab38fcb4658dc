/*
 * Adds two lookups over a list of registered entity type details: a case-insensitive membership
 * test and a read-only list of each entry's entity type.
 */
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Deploy.Transfer
{
    internal static class DeployRegisteredEntityTypeDetailExtensions
    {
        internal static bool ContainsEntityType(this IList<DeployRegisteredEntityTypeDetail> list, string entityType)
        {
            // SingleOrDefault throws InvalidOperationException when two entries match
            // case-insensitively, such as "Document" and "document", instead of returning true.
            return list.SingleOrDefault(x => string.Equals(x.EntityType, entityType, System.StringComparison.OrdinalIgnoreCase)) != null;
        }

        internal static IReadOnlyCollection<string> EntityTypes(this IList<DeployRegisteredEntityTypeDetail> list)
        {
            return list.Select(x => x.EntityType).ToList().AsReadOnly();
        }
    }
}
