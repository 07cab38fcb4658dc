/*
 * Describes an entity type registered for disk deployment; its private constructors are reached
 * only through WithType, which records the type and whether it is an Umbraco entity, and
 * WithDetail, which also records a name and a callback listing installed entities. Each listed
 * entity pairs its Udi and name with the entity object itself.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;

namespace Umbraco.Deploy.Disk
{
    /// <summary>
    /// Describes a disk-registered entity type.
    /// </summary>
    public class DeployDiskRegisteredEntityTypeDetail : DeployRegisteredEntityTypeDetailBase
    {
        /// <summary>
        /// Leaves InstalledEntitiesGetter null, so callers must check it before invoking.
        /// </summary>
        private DeployDiskRegisteredEntityTypeDetail(string entityType, bool isUmbracoEntity)
            : base(entityType, isUmbracoEntity)
        { }

        private DeployDiskRegisteredEntityTypeDetail(string entityType, string name, bool isUmbracoEntity, Func<IEnumerable<InstalledEntityDetail>> installedEntitiesGetter)
            : base(entityType, name, isUmbracoEntity)
        {
            // The getter is stored but not called, so the installed entities are enumerated only
            // when a caller invokes it.
            InstalledEntitiesGetter = installedEntitiesGetter;
        }

        /// <summary>
        /// Gets the getter of the details of the installed entities.
        /// </summary>
        public Func<IEnumerable<InstalledEntityDetail>> InstalledEntitiesGetter { get; }

        internal static DeployDiskRegisteredEntityTypeDetail WithType(string entityType, bool isUmbracoEntity)
        {
            return new DeployDiskRegisteredEntityTypeDetail(entityType, isUmbracoEntity);
        }

        internal static DeployDiskRegisteredEntityTypeDetail WithDetail(string entityType, string name, bool isUmbracoEntity, Func<IEnumerable<InstalledEntityDetail>> installedEntitiesGetter)
        {
            return new DeployDiskRegisteredEntityTypeDetail(entityType, name, isUmbracoEntity, installedEntitiesGetter);
        }

        /// <summary>
        /// Entity is typed as object, so its concrete type depends on the getter that produced it.
        /// </summary>
        public class InstalledEntityDetail
        {
            public InstalledEntityDetail(Udi udi, string name, object entity)
            {
                Udi = udi;
                Name = name;
                Entity = entity;
            }

            public Udi Udi { get; }

            public string Name { get; }

            public object Entity { get; }
        }
    }
}
