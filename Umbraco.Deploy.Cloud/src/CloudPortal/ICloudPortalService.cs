using System.Threading.Tasks;

namespace Umbraco.Deploy.Cloud.CloudPortal
{
    /// <summary>
    /// Represents a service that interacts with Cloud Portal API
    /// </summary>
    public interface ICloudPortalService
    {
        /// <summary>
        /// Authenticates the user for the site.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <param name="siteName">Name of the site.</param>
        /// <param name="currentHostUrl">The current host URL.</param>
        bool AuthenticateUser(string credentials, string siteName, string currentHostUrl);

        /// <summary>
        /// Gets the access level for the user in a specific environment.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="siteName">Name of the site.</param>
        /// <param name="currentHostUrl">The current host URL.</param>
        Task<string> GetEnvironmentAccessLevel(string username, string siteName, string currentHostUrl);
    }
}
