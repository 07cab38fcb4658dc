/*
 * Grants four permission letters to each user group the base class offers. Groups whose alias
 * matches writer, translator or sensitiveData are skipped. Each letter is added only when it is
 * missing.
 */
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Migrations;
using Umbraco.Core.Models.Membership;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Persistence.Migrations
{
    internal class AssignDefaultPermissions : AssignPermissionsBase
    {
        private readonly string[] _excludeDefaultUserGroupAliases
            = new[] { "writer", "translator", "sensitiveData" };

        public AssignDefaultPermissions(IMigrationContext migrationContext, IUserService userService)
            : base(migrationContext, userService)
        { }

        protected override bool ShouldProcess(IUserGroup userGroup)
        {
            return (_excludeDefaultUserGroupAliases.InvariantContains(userGroup.Alias) == false);
        }

        protected override bool AssignPermissions(string userGroupAlias, List<string> currentPermissions)
        {
            // The single | operator runs all four calls even after one returns true, so every
            // missing letter is added. The result is true if any letter was added; a group already
            // holding Q and T gains the other two and returns true.
            return AddPermissionIfNotExists(userGroupAlias, currentPermissions, 'Q')
                   | AddPermissionIfNotExists(userGroupAlias, currentPermissions, 'Ψ')
                   | AddPermissionIfNotExists(userGroupAlias, currentPermissions, 'Ø')
                   | AddPermissionIfNotExists(userGroupAlias, currentPermissions, 'T');
        }
    }
}
