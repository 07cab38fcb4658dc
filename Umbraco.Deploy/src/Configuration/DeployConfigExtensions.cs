/*
 * Registers factories for the environments and settings configuration in Umbraco's Configs, and
 * adds typed getters that read them back.
 */
using Umbraco.Core.Configuration;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Configuration.DeployConfiguration;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;

namespace Umbraco.Deploy.Configuration
{
    public static class DeployConfigExtensions
    {
        public static void AddDeployConfigs(this Configs configs)
        {
            // The sections are passed as lambdas, so neither Get runs at this point.
            configs.Add<IDeployConfig>(() => DeployEnvironmentsSection.Get());
            configs.Add<IDeploySettings>(() => DeployConfiguration.DeploySettings.Get());
        }

        /// <summary>
        /// Registers the factory of the deploy settings alone; registering it again replaces the
        /// same factory.
        /// </summary>
        public static void AddDeploySettings(this Configs configs)
            => configs.Add<IDeploySettings>(() => DeployConfiguration.DeploySettings.Get());

        /// <summary>
        /// These getters rely on the matching Add call having registered the type first.
        /// </summary>
        public static IDeployConfig DeployEnvironments(this Configs configs) => configs.GetConfig<IDeployConfig>();

        /// <summary>
        /// IDeploySettings is registered by either AddDeployConfigs or AddDeploySettings.
        /// </summary>
        public static IDeploySettings DeploySettings(this Configs configs) => configs.GetConfig<IDeploySettings>();
    }
}
