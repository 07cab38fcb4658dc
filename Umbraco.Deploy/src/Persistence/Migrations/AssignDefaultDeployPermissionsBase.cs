/*
 * Shared migration logic that loads every user group and drops the writer, translator and
 * sensitiveData groups. It then passes each remaining group's permission list to the subclass's
 * SetPermissions. A group is saved only when that call reports a change, so groups that already
 * hold every code are not written again.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Persistence.Migrations
{
    /// <summary>
    /// Adds the deploy permissions to user groups by default
    /// </summary>
    internal abstract class AssignDefaultDeployPermissionsBase : MigrationBase
    {
        private readonly IUserService _userService;

        protected AssignDefaultDeployPermissionsBase(IMigrationContext migrationContext, IUserService userService)
            : base(migrationContext) => _userService = userService;

        /// <summary>
        /// Subclasses add codes to the list in place and return true only if they appended
        /// anything, because that result decides whether the group is saved.
        /// </summary>
        protected abstract bool SetPermissions(List<string> currentPermissions);

        public override void Migrate()
        {
            var assignToAll = _userService.GetAllUserGroups();

            var assignedToAll = assignToAll.ToList();

            //Don't add Deploy to these auto assigned users
            assignedToAll.Remove(_userService.GetUserGroupByAlias("writer"));
            assignedToAll.Remove(_userService.GetUserGroupByAlias("translator"));
            assignedToAll.Remove(_userService.GetUserGroupByAlias("sensitiveData"));

            // Each group is updated and saved on its own, one after another.
            assignedToAll.ForEach(p => UpdatePermissions(p));
        }

        private void UpdatePermissions(Umbraco.Core.Models.Membership.IUserGroup userGroup)
        {
            var permissionsList = userGroup.Permissions.ToList();

            if (permissionsList != null)
            {
                // Skipping the save when nothing was added means a rerun of this migration makes
                // no writes for groups that are already complete.
                if (SetPermissions(permissionsList))
                {
                    userGroup.Permissions = permissionsList;
                    _userService.Save(userGroup);

                    Logger.Info<AssignDefaultDeployPermissionsBase>("Deploy permissions added and saved.");
                }
            }
        }

        /// <summary>
        /// Permissions are stored as strings, so the code is turned into a one-character string
        /// both for the check and for the append. Returns true only when it was missing and has
        /// been added.
        /// </summary>
        protected bool AddPermissionIfNotExists(List<string> currentPermissions, char permissionCode)
        {
            if (currentPermissions.Contains(permissionCode.ToString()) == false)
            {
                Logger.Info<AssignDefaultDeployPermissionsBase>($"Assigning deploy permissions for code: '{permissionCode}'.");
                currentPermissions.Add(permissionCode.ToString());
                return true;
            }

            return false;
        }

        protected bool SetDefaultDeployPermissions(List<string> currentPermissions)
        {
            // Each add call comes before "|| result" so it always runs; with result first,
            // short-circuiting would skip the later codes once one had been added. Example: a
            // group missing Q and N gets Q (true), Ø (false), N (true), and the method returns
            // true.
            var result = false;

            // Ensure the Deploy permission (request and read) is set
            result = AddPermissionIfNotExists(currentPermissions, 'Q') || result;

            // Ensure Deploy all permission is set (includes children etc...)
            result = AddPermissionIfNotExists(currentPermissions, 'Ø') || result;

            // Ensure the UnDeploy permission is set
            result = AddPermissionIfNotExists(currentPermissions, 'N') || result;
            return result;
        }
    }
}
