// Stand-in for the host CMS: a back-office user as the sign-in managers see it.
using System;
using Umbraco.Core.Models.Membership;

namespace Umbraco.Core.Models.Identity
{
    /// <summary>
    /// A back-office user, read from the user service.
    /// </summary>
    public class BackOfficeIdentityUser
    {
        public BackOfficeIdentityUser(IUser user)
        {
            User = user ?? throw new ArgumentNullException(nameof(user));
        }

        /// <summary>
        /// The user that the user service holds.
        /// </summary>
        public IUser User { get; }

        public int Id => User.Id;

        public string UserName => User.Username;

        public string Email => User.Email;

        /// <summary>
        /// When the user last signed in; default when never.
        /// </summary>
        public DateTime? LastLoginDateUtc => User.LastLoginDate;
    }
}
