/*
 * Registers the Deploy cloud environments configuration with Umbraco's Configs collection and
 * reads it back. DeployCloudEnvironments relies on AddDeployCloudConfigs having registered the
 * IDeployCloudConfig factory first.
 */
using Umbraco.Core.Configuration;
using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;

namespace Umbraco.Deploy.Cloud.Configuration
{
    public static class DeployCloudConfigExtensions
    {
        public static void AddDeployCloudConfigs(this Configs configs)
        {
            configs.Add<IDeployCloudConfig>(DeployCloudEnvironmentsSection.Get);            
        }

        public static IDeployCloudConfig DeployCloudEnvironments(this Configs configs)
        {
            return configs.GetConfig<IDeployCloudConfig>();
        }
    }
}
