/*
 * Contract for messaging setup, given the current environment and cloud config in one Initialize
 * call.
 */
using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Deploy.Environments;

namespace Umbraco.Deploy.Cloud.Messaging
{
    public interface IMessagingService
    {
        void Initialize(ICurrentEnvironmentInfo currentEnvironmentInfo, IDeployCloudConfig _deployCloudConfig);
    }
}
