/*
 * Migration that gives the qualifying user groups the standard deploy permission codes and nothing
 * more.
 */
using System.Collections.Generic;
using Umbraco.Core.Migrations;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.Persistence.Migrations
{
    /// <summary>
    /// Adds the deploy permissions to user groups by default
    /// </summary>
    internal class AssignDefaultDeployPermissions : AssignDefaultDeployPermissionsBase
    {
        public AssignDefaultDeployPermissions(IMigrationContext migrationContext, IUserService userService)
            : base(migrationContext, userService)
        {
        }

        /// <summary>
        /// Delegates to the shared default set, which adds the three deploy codes.
        /// </summary>
        protected override bool SetPermissions(List<string> currentPermissions) => SetDefaultDeployPermissions(currentPermissions);
    }
}
