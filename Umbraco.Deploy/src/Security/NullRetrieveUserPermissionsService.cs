using System.Threading.Tasks;
using Umbraco.Core.Logging;

namespace Umbraco.Deploy.Security
{
    /// <summary>
    /// Use this class if the local worker does not have an AccessToken for &lt; v7.5 AUTHORIZE user experience.
    /// This class will just return FeedbackMessageLevel.Developer.
    /// </summary>
    /// <remarks>
    /// For >= v7.5 user permissions should be handled by <see cref="OAuthUmbracoUserProvider"/>
    /// </remarks>
    public class NullRetrieveUserPermissionsService : IRetrieveUserPermissions
    {
        private readonly ILogger _logger;

        public NullRetrieveUserPermissionsService(ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public Task<FeedbackMessageLevel> GetFeedbackMessageLevel(string username, string currentHostUrl)
        {
            // Always Developer, whatever the user or host.
            return Task.FromResult(FeedbackMessageLevel.Developer);
        }
    }
}
