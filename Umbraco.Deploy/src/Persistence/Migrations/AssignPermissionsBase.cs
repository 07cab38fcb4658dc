/*
 * Base for migrations that edit user group permission letters. Migrate fetches the groups and
 * keeps those ShouldProcess accepts. For each one it hands a copy of the permission list to the
 * subclass's AssignPermissions. Only when that call returns true is the list written back and the
 * group saved. AddPermissionIfNotExists lets subclasses add a single letter without creating
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Logging;
using Umbraco.Core.Migrations;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Persistence.Migrations
{
    internal abstract class AssignPermissionsBase : MigrationBase
    {
        private readonly IUserService _userService;

        protected abstract bool AssignPermissions(string userGroupAlias, List<string> currentPermissions);

        protected AssignPermissionsBase(IMigrationContext migrationContext, IUserService userService) : base(migrationContext)
        {
            _userService = userService;
        }

        public override void Migrate()
        {
            // ToList gathers every matching group before any save happens, and it supplies the
            // List.ForEach used here.
            _userService.GetAllUserGroups(Array.Empty<int>())
                .Where(ShouldProcess)
                .ToList()
                .ForEach(UpdatePermissions);
        }

        protected virtual bool ShouldProcess(IUserGroup userGroup) => true;

        private void UpdatePermissions(IUserGroup userGroup)
        {
            // A group with null permissions is skipped. Because the subclass edits a copy, a false
            // result leaves the group untouched.
            var currentPermissions = userGroup.Permissions?.ToList();
            if (currentPermissions != null && AssignPermissions(userGroup.Alias, currentPermissions))
            {
                userGroup.Permissions = currentPermissions;
                _userService.Save(userGroup);
                Logger.Info<AssignPermissionsBase>("Deploy permissions updated and saved.");
            }
        }

        /// <summary>
        /// Compares the letter as a one-character string: with ["A","B"], adding 'B' returns false
        /// and changes nothing, while adding 'C' gives ["A","B","C"] and returns true.
        /// </summary>
        protected bool AddPermissionIfNotExists(string userGroupAlias, List<string> currentPermissions, char permissionLetter)
        {
            if (!currentPermissions.Contains(permissionLetter.ToString()))
            {
                currentPermissions.Add(permissionLetter.ToString());
                Logger.Info<AssignPermissionsBase>("Assigned Deploy permission letter '{Permission}' to user group '{UserGroupAlias}'", permissionLetter, userGroupAlias);
                return true;
            }

            return false;
        }
    }
}
