using System.Collections.Generic;
using System.Linq;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Persistence.Migrations
{
    internal class AssignUpdatedPermissionsForQueueForTransfer : AssignPermissionsBase
    {
        // Legacy is 'N' (when on Umbraco 8.17 or below)
        internal const string LegacyQueueForTransferPermission = "N";

        public AssignUpdatedPermissionsForQueueForTransfer(IMigrationContext migrationContext, IUserService userService)
            : base(migrationContext, userService)
        {
        }

        protected override bool AssignPermissions(string userGroupAlias, List<string> currentPermissions)
            => TryAssignPermissions(userGroupAlias, currentPermissions, UmbracoVersion.SemanticVersion, Logger);

        /// <summary>
        /// Internal and static so the rule can run with any version and logger instead of only the
        /// running one. It returns true only when the list was changed.
        /// </summary>
        internal static bool TryAssignPermissions(string userGroupAlias, List<string> currentPermissions, SemVersion umbracoVersion, ILogger logger)
        {
            // SemVersion(8, 18) means 8.18.0, so any 8.17.x or earlier takes this branch.
            if (umbracoVersion.ComparePrecedenceTo(new SemVersion(8, 18)) < 0)
            {
                // We're not on Umbraco 8.18 (at the time of this migration) so we must be running on a version before that
                // So replacing the legacy permission is the right thing to do here
                if (currentPermissions.Remove(LegacyQueueForTransferPermission))
                {
                    // 'N' = "Queue for transfer" permission
                    currentPermissions.Add('T'.ToString());
                    logger.Info<AssignUpdatedPermissionsForQueueForTransfer>(
                        "Updated Deploy 'Queue for transfer' permission letter from '{LegacyPermission}' to '{NewPermission}' on user group '{UserGroupAlias}'",
                        LegacyQueueForTransferPermission,
                        'T',
                        userGroupAlias);
                    return true;
                }
            }
            else if (new[] { "admin", "writer", "editor" }.InvariantContains(userGroupAlias))
            {
                // We're on Umbraco 8.18 (or newer) and this is one of the built in user groups - we need to:
                // 1) Determine if we only have a 'N', which is assumed to be legacy behaviour on an existing user group
                // 2) Determine if we have 2x 'N', which is assumed to be the user is currently on Umbraco 8.18 and has clicked 'Queue for transfer', which has inherited the duplicate permission from 'docType/save'. So:
                //    a) Convert that second 'N' to a 'T' (our new permission for "Queue for transfer")
                //    b) Show a warning to the user so they're aware this has been assigned potentially incorrectly
                var legacyQueueForTransferPermissionCount = currentPermissions.Count(x => x == LegacyQueueForTransferPermission);
                // For example, ["A", "N", "N"] becomes ["A", "N", "T"]. Remove drops only the
                // first "N", which keeps the other one.
                if (legacyQueueForTransferPermissionCount == 2)
                {
                    // Only one of the two letters is replaced. The remaining "N" is kept as the
                    // other permission.
                    currentPermissions.Remove(LegacyQueueForTransferPermission);
                    currentPermissions.Add('T'.ToString());
                    logger.Warn<AssignUpdatedPermissionsForQueueForTransfer>(
                        "Updated duplicate Deploy 'Queue for transfer' permission letter from '{LegacyPermission}' to '{NewPermission}' on user group '{UserGroupAlias}'",
                        LegacyQueueForTransferPermission,
                        'T',
                        userGroupAlias);
                    // This logs a warning rather than info, because the duplicate is assumed to
                    // come from an inherited permission and may be wrong.
                    return true;
                }
                else if (legacyQueueForTransferPermissionCount == 1)
                {
                    // A single "N" on a built-in group is left unchanged and returns false, so
                    // nothing is saved.
                    logger.Info<AssignUpdatedPermissionsForQueueForTransfer>(
                        "Found single permission letter for '{LegacyPermission}' on user group '{UserGroupAlias}', assuming this is the 'Notifications' permission instead of the Deploy 'Queue for transfer' permission",
                        LegacyQueueForTransferPermission,
                        userGroupAlias);
                }
            }
            else
            {
                // This is any other user group on Umbraco 8.18 (or newer) - replace the legacy permission letter and log a warning
                if (currentPermissions.Remove(LegacyQueueForTransferPermission))
                {
                    // 'N' = "Queue for transfer" permission
                    currentPermissions.Add('T'.ToString());
                    logger.Warn<AssignUpdatedPermissionsForQueueForTransfer>(
                        "Updated Deploy 'Queue for transfer' permission letter from '{LegacyPermission}' to '{NewPermission}' on user group '{UserGroupAlias}'",
                        LegacyQueueForTransferPermission,
                        'T',
                        userGroupAlias);
                    return true;
                }
            }

            // Reached when no letter was replaced: there was no "N", or a built-in group had zero,
            // one or more than two of them.
            return false;
        }
    }
}
