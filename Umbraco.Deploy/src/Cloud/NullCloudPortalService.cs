/*
 * Internal portal service whose every member throws NotImplementedException, so any portal call
 * fails at once whatever its arguments.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Cloud
{
    /// <inheritdoc />
    class NullCloudPortalService : ICloudPortalService
    {
        /// <inheritdoc />
        public bool AuthenticateUser(string credentials, string siteName, string currentHostUrl)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public Task<string> GetEnvironmentAccessLevel(string username, string siteName, string currentHostUrl)
        {
            // The async members throw directly instead of returning a faulted task, so the
            // exception surfaces at the call, before any await.
            throw new NotImplementedException();
        }

        /// <inheritdoc />
        public Task<HttpResponseMessage> DeployFiles(IEnumerable<string> fileUdis, WorkAuditContext auditContext)
        {
            throw new NotImplementedException();
        }
    }
}
