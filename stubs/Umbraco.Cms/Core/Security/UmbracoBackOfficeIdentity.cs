// Stand-in for the host CMS: the identity of a back-office user.
using System.Collections.Generic;
using System.Security.Claims;

namespace Umbraco.Core.Security
{
    /// <summary>
    /// The identity of an authenticated back-office user.
    /// </summary>
    public class UmbracoBackOfficeIdentity : ClaimsIdentity
    {
        public const string AuthenticationType = "UmbracoBackOffice";

        public UmbracoBackOfficeIdentity(int userId, string userName)
            : base(new List<Claim>
            {
                new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
                new Claim(ClaimTypes.Name, userName ?? string.Empty)
            }, AuthenticationType)
        {
            Id = userId;
        }

        /// <summary>
        /// Gets the id of the user.
        /// </summary>
        public int Id { get; }
    }
}
