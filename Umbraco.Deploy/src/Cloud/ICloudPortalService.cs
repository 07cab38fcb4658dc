/*
 * Contract for Cloud Portal calls: a synchronous credential check, an async access-level lookup
 * for a user on a site, and an async file deployment returning the raw HTTP response.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Cloud
{
    /// <summary>
    /// Service for interacting with the Cloud Portal
    /// </summary>
    public interface ICloudPortalService
    {
        bool AuthenticateUser(string credentials, string siteName, string currentHostUrl);
        Task<string> GetEnvironmentAccessLevel(string username, string siteName, string currentHostUrl);
        Task<HttpResponseMessage> DeployFiles(IEnumerable<string> fileUdis, WorkAuditContext auditContext);
    }
}
