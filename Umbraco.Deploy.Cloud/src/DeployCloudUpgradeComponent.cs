/*
 * Component whose Initialize only logs a start message inside a timed trace, so the log records
 * that block's duration; Terminate does nothing.
 */
namespace Umbraco.Deploy.Cloud
{
    using Umbraco.Core.Composing;
    using Umbraco.Core.Logging;

    internal class DeployCloudUpgradeComponent : IComponent
    {
        private readonly IProfilingLogger _logger;

        public DeployCloudUpgradeComponent(IProfilingLogger logger) => _logger = logger;

        public void Initialize()
        {
            using (_logger.TraceDuration<DeployCloudUpgradeComponent>("Start Cloud upgrader"))
            {
                _logger.Info<DeployCloudUpgradeComponent>($"Starting Cloud Upgrade");
            }
        }

        public void Terminate()
        {
        }
    }
}
