using System.Net.Http;

namespace Umbraco.Deploy.Cloud.CloudPortal.Communication
{
    /// <summary>
    /// Represents a factory to create Cloud Portal HTTP Client instances
    /// </summary>
    public interface ICloudPortalHttpClientFactory
    {
        /// <summary>
        /// Creates the client instance.
        /// </summary>
        HttpClient CreateClient();
    }
}
