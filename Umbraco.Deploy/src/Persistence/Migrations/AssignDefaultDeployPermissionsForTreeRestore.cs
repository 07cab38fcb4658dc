using System.Collections.Generic;
using Umbraco.Core.Migrations;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Persistence.Migrations
{
    /// <summary>
    /// Adds the deploy permissions to user groups by default, including the Deploy Tree Restore permission
    /// </summary>
    internal class AssignDefaultDeployPermissionsForTreeRestore : AssignDefaultDeployPermissionsBase
    {
        public AssignDefaultDeployPermissionsForTreeRestore(IMigrationContext migrationContext, IUserService userService)
            : base(migrationContext, userService)
        {
        }

        protected override bool SetPermissions(List<string> currentPermissions)
        {
            // Runs the default codes first so the tree-restore step adds to the same list and the
            // save covers both.
            var result = SetDefaultDeployPermissions(currentPermissions);

            // Ensure the TreeRestore permission is set
            result = AddPermissionIfNotExists(currentPermissions, 'Ψ') || result;
            return result;
        }
    }
}
