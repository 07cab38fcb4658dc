/*
 * This is a startup component that sets up deploy according to where the site runs, inside a timed
 * trace. When hosted, it initializes the messaging service with the current environment info and
 * the cloud config. If an Azure-initialize marker file existed and was deleted, it writes a
 * disk-read trigger marker in its place. When local, it writes git hooks relative to the app's
 * base directory. It then logs the edition and, after the traced block, enables removal of the
 * doc-type import/export menu item and the deploy core event listeners. Terminate does nothing.
 */
namespace Umbraco.Deploy.Cloud
{
    using Umbraco.Core.Composing;
    using Umbraco.Core.Logging;
    using Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration;
    using Umbraco.Deploy.Cloud.Events;
    using Umbraco.Deploy.Cloud.Messaging;
    using Umbraco.Deploy.Configuration;
    using Umbraco.Deploy.Customizations;
    using Umbraco.Deploy.Environments;

    public sealed class DeployCloudComponent : IComponent
    {
        private readonly IProfilingLogger _logger;
        private readonly IDeploySettings _deploySettings;
        private readonly IDeployCloudConfig _deployConfig;
        private readonly IMessagingService _messagingService;
        private readonly ICurrentEnvironmentInfo _currentEnvironmentInfo;

        public DeployCloudComponent(IProfilingLogger logger, IDeploySettings deploySettings, IDeployCloudConfig deployConfig, IMessagingService messagingService, ICurrentEnvironmentInfo currentEnvironmentInfo)
        {
            _logger = logger;
            _deploySettings = deploySettings;
            _deployConfig = deployConfig;
            _messagingService = messagingService;
            _currentEnvironmentInfo = currentEnvironmentInfo;
            _messagingService = messagingService;
        }

        public void Initialize()
        {
            // This is read before the trace because only the local branch uses it, as the starting
            // point for the upward search for a .git folder.
            string baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;

            using (_logger.TraceDuration<DeployCloudComponent>("Start Cloud"))
            {
                if (_currentEnvironmentInfo.IsRunningHosted)
                {
                    _logger.Info<DeployCloudComponent>($"Starting :: Running on Umbraco Cloud");

                    _messagingService.Initialize(
                        _currentEnvironmentInfo,
                        _deployConfig);

                    // The trigger marker is written only when the delete reports that the Azure
                    // marker existed, so a later start without that marker writes no trigger.
                    if (Disk.DiskService.DeleteMarkerFileIfExists(MarkerFileHelper.AzureInitializeMarker))
                    {
                        _logger.Info<DeployCloudComponent>($"Started :: Transitioned from azure init marker to deploy marker");
                        Disk.DiskService.WriteDiskReadTriggerMarker(nameof(DeployCloudComponent));
                    }
                }
                else
                {
                    _logger.Info<DeployCloudComponent>($"Starting :: Running locally");

                    // If we are running locally lets set up a folder and git hook
                    GitHelper.CreateLocalGitHooks(baseDirectory);
                }

                _logger.Info<DeployCloudComponent>($"Started :: Running {{edition}} edition", _deploySettings.Edition);
            }

            // Both of these run in hosted and local mode alike, outside the timed block, so their
            // time is not part of the traced duration.
            RemoveDocTypeImportExportMenuItem.Enable();

            SetupDeployCoreEventListeners.Enable();
        }

        public void Terminate()
        {
        }
    }
}
