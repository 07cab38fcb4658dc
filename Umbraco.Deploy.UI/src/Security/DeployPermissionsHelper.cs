using System;
using System.Linq;
using Umbraco.Core.Models.Membership;

namespace Umbraco.Deploy.UI.Security
{
    /// <summary>
    /// Grants access when any of the user's groups holds any of the requested permission letters,
    /// and denies it otherwise.
    /// </summary>
    internal class DeployPermissionsHelper
    {
        public enum DeployAccess
        {
            Granted, Denied, NotFound
        }

        public static DeployAccess CheckPermissions(IUser user, params char[] permissionsToCheck)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            // Each permission string is compared with each letter as a one-character string. For
            // example, a group holding ["A","Q"] checked for 'Q' gives Granted, and an empty
            // letter list always gives Denied.
            if (user.Groups.Any(x => x.Permissions.ToList().Any(p => permissionsToCheck.Any(c => p == c.ToString()))))
                return DeployAccess.Granted;

            return DeployAccess.Denied;
        }
    }
}
