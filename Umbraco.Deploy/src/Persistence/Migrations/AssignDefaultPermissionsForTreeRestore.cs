/*
 * Gives the 'Ψ' permission letter to each user group that already holds 'Q' or 'Ø'. It reuses the
 * base class's loop to fetch, filter and save the groups.
 */
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Migrations;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Persistence.Migrations
{
    internal class AssignDefaultPermissionsForTreeRestore : AssignPermissionsBase
    {
        private readonly string[] _requiredPermissions = new string[] { 'Q'.ToString(), 'Ø'.ToString() };

        public AssignDefaultPermissionsForTreeRestore(IMigrationContext migrationContext, IUserService userService)
            : base(migrationContext, userService)
        {
        }

        /// <summary>
        /// Groups with null permissions are filtered out here, before the base class copies the
        /// list.
        /// </summary>
        protected override bool ShouldProcess(IUserGroup userGroup)
        {
            var permissions = userGroup.Permissions;
            return permissions != null && permissions.ContainsAny(_requiredPermissions);
        }
        /// <summary>
        /// Returns true only when the letter was actually added, which is what makes the base class
        /// save the group; a second run finds the letter and saves nothing.
        /// </summary>
        protected override bool AssignPermissions(string userGroupAlias, List<string> currentPermissions)
        {
            // Add the "Restore tree" permission if it does not exist
            return AddPermissionIfNotExists(userGroupAlias, currentPermissions, 'Ψ');
        }
    }
}
