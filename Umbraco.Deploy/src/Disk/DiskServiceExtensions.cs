/*
 * Adds an entity type to the shared DeployConstants.DiskEntityTypes list only when no entry with
 * the same entity type exists. A repeated registration keeps the first entry, and the later name,
 * flag and getter are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Deploy.Disk
{
    public static class DiskServiceExtensions
    {
        public static void RegisterDiskEntityType(this IDiskEntityService diskService, string entityType, string name, bool isUmbracoEntity, Func<IEnumerable<DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail>> installedUdisGetter)
        {
            // add if it doesn't exist already
            var existing = DeployConstants
                .DiskEntityTypes
                .SingleOrDefault(x => x.EntityType == entityType);

            // SingleOrDefault above throws rather than returning null if two entries already share
            // this entity type.
            if (existing is null)
                DeployConstants.DiskEntityTypes.Add(DeployDiskRegisteredEntityTypeDetail.WithDetail(entityType, name, isUmbracoEntity, installedUdisGetter));
        }
    }
}
