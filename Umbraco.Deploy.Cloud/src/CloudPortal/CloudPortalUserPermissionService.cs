/*
 * Maps a user's Cloud Portal access level for the current environment to a feedback message level.
 * Outside hosted environments it skips the portal and answers Success.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Cloud.Configuration;
using Umbraco.Core;
using Umbraco.Deploy.Security;
using Umbraco.Web;

namespace Umbraco.Deploy.Cloud.CloudPortal
{
    public class CloudPortalUserPermissionService : IRetrieveUserPermissions
    {
        private readonly ICloudPortalService _cloudPortalService;
        private readonly ICurrentEnvironmentInfo _currentEnvironmentInfo;

        public CloudPortalUserPermissionService(ICloudPortalService cloudPortalService, ICurrentEnvironmentInfo currentEnvironmentInfo)
        {
            _cloudPortalService = cloudPortalService;
            _currentEnvironmentInfo = currentEnvironmentInfo;
        }

        public async Task<FeedbackMessageLevel> GetFeedbackMessageLevel(string username, string currentHostUrl)
        {
            if (!_currentEnvironmentInfo.IsRunningHosted)
                return FeedbackMessageLevel.Success;

            // The environment Id, as a string, is what the portal receives as the site id.
            var siteId = _currentEnvironmentInfo.Id;
            var accessLevel = await _cloudPortalService.GetEnvironmentAccessLevel(username, siteId.ToString(), currentHostUrl);
            // This is a case-insensitive substring test: a level such as "ReadWrite" gives
            // Success, while "Read" or the default "Unauthorized" gives Information.
            if (accessLevel.ToLowerInvariant().Contains("write"))
                return FeedbackMessageLevel.Success;

            return FeedbackMessageLevel.Information;
        }
    }
}
