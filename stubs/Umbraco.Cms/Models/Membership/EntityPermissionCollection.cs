// Stand-in for the host CMS: the permissions that user groups hold on entities.
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Services;

namespace Umbraco.Core.Models.Membership
{
    /// <summary>
    /// The permission letters that a user group holds on an entity.
    /// </summary>
    public class EntityPermission
    {
        public EntityPermission(int groupId, string[] assignedPermissions)
        {
            UserGroupId = groupId;
            AssignedPermissions = assignedPermissions;
        }

        public int UserGroupId { get; }

        public string[] AssignedPermissions { get; }
    }

    public class EntityPermissionCollection : HashSet<EntityPermission>
    {
        public EntityPermissionCollection(IEnumerable<EntityPermission> permissions)
            : base(permissions)
        { }
    }

    public static class UserServicePermissionExtensions
    {
        /// <summary>
        /// Gets the permissions of the user's groups on the given entities. This host keeps no permissions per
        /// entity, so each group holds its default permissions on every entity.
        /// </summary>
        public static EntityPermissionCollection GetPermissions(this IUserService userService, IUser user, params int[] nodeIds)
        {
            return new EntityPermissionCollection(
                from nodeId in nodeIds
                from userGroup in user.Groups
                select new EntityPermission(userGroup.Id, userGroup.Permissions.ToArray()));
        }
    }
}
