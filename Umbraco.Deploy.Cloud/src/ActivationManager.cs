namespace Umbraco.Deploy.Cloud
{
    using System;
    using System.Linq;
    using Umbraco.Core;
    using Umbraco.Core.Events;
    using Umbraco.Core.Logging;
    using Umbraco.Deploy.Configuration;
    using Umbraco.Deploy.Cloud.Config;
    using Umbraco.Deploy.Cloud.Messaging;
    using Umbraco.Deploy.Disk;
    using Umbraco.Deploy.Work;

    /// <summary>
    /// Manages whether deployment is enabled or not.
    /// </summary>
    /// <remarks>
    /// <para>Determines whether deployment events should trigger.</para>
    /// </remarks>
    internal class ActivationManager
    {
        private readonly ProfilingLogger _logger;
        private readonly MessagingService _messagingService;
        private readonly string _siteRoot;
        private readonly IDeploySettings _deploySettings;
        private readonly IDeployConfig _deployConfig;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActivationManager"/> class.
        /// </summary>
        /// <param name="messagingService">A messaging service.</param>
        /// <param name="logger">A profiling logger.</param>
        /// <param name="siteRoot">The site root path.</param>
        /// <param name="deploySettings">Concorde settings</param>
        /// <param name="deployConfig">Concorde configuration</param>
        public ActivationManager(MessagingService messagingService, ProfilingLogger logger, string siteRoot, IDeploySettings deploySettings, IDeployConfig deployConfig)
        {
            // The site root is required up front even on the cloud path, where it is not used.
            if (string.IsNullOrWhiteSpace(siteRoot))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", "siteRoot");
            }
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            if (messagingService == null)
            {
                throw new ArgumentNullException("messagingService");
            }
            if (deploySettings == null)
            {
                throw new ArgumentNullException("deploySettings");
            }
            if (deployConfig == null)
            {
                throw new ArgumentNullException("deployConfig");
            }

            _logger = logger;
            _messagingService = messagingService;
            _deploySettings = deploySettings;
            _deployConfig = deployConfig;
            _siteRoot = siteRoot;
        }

        public void Start()
        {
            using (_logger.TraceDuration<ActivationManager>("Start"))
            {
                var log = _logger.Logger;
                // Remote mode depends only on process environment variables, so a local machine
                // with the same variables would take this branch.
                if (CloudConfigurationExtensions.GetEnvironmentVariables().IsRunningRemote)
                {
                    log.Info<ActivationManager>("ApplicationStarting :: Running on Umbraco Cloud");

                    var identifier = GetWebsiteIdentifier();
                    var environmentName = GetCurrentEnvironmentName(identifier);

                    // The identifier is resolved before the environment name because the name
                    // lookup depends on it.
                    _messagingService.Initialize(identifier.ToString(), environmentName, _deployConfig.Name, _deployConfig.Id);

                    // We are in 'deploy' mode, so we hook to trigger and WorkTask 
                    // whenever we do something, so it can be send to the other servers.
                    DiskService.FilesDeleted += _messagingService.TriggerOnDelete;
                    // These are static events, so each call to Start adds another subscription;
                    // Start must run only once per application domain, or every event is forwarded
                    // more than once.
                    DiskService.FilesWritten += _messagingService.TriggerOnWrite;
                    DiskService.Triggered += _messagingService.TriggerOnDiskReadCompleted;
                    WorkTask.TaskFailed += _messagingService.TriggerOnException;
                    WorkTask.TaskCompleted += _messagingService.TriggerOnTaskCompleted;
                    // User updates go through the same write handler as file writes.
                    CloudUserDatabaseHelper.UserUpdated += _messagingService.TriggerOnWrite;
                    EmailSender.SendEmail += _messagingService.TriggerOnSendEmail;

                    // if the azure marker exists, change it into a deploy marker
                    // MUST wait for all other bindings first, else everything might
                    // process too quickly and we end up in an inconsistent state!
                    if (DiskService.DeleteMarkerFileIfExists("deploy-azure-initialize", null, ""))
                    {
                        log.Info<ActivationManager>("ApplicationStarted :: Transitioned from azure init marker to deploy marker");
                        // The deploy marker is written only when the initialize marker was
                        // actually deleted, so this happens once per initialize marker.
                        DiskService.WriteMarker("deploy");
                    }
                }
                else
                {
                    log.Info<ActivationManager>("ApplicationStarting :: Running locally");
                    // Runs only locally; the hooks are created under the site root checked in the
                    // constructor.
                    GitHelper.CreateLocalGitHooks(_siteRoot);
                }

                // The lambda defers reading Edition until the message is actually formatted.
                log.Info<ActivationManager>("ApplicationStarted :: Running {0} edition", () => _deploySettings.Edition);
            }
        }

        private string GetCurrentEnvironmentName(Guid identifier)
        {
            var workspace = _deployConfig.Workspaces.FirstOrDefault(x => x.Id == identifier);
            // When no configured workspace has this identifier, including the empty one, the
            // identifier's own string stands in as the environment name.
            return workspace == null ? identifier.ToString() : workspace.Name;
        }

        private static Guid GetWebsiteIdentifier()
        {
            var identifier = Guid.Empty;
            // TryParse leaves Guid.Empty when APP_POOL_ID is unset or is not a GUID, so the site
            // still starts with an empty identifier.
            Guid.TryParse(Environment.GetEnvironmentVariable("APP_POOL_ID"), out identifier);
            return identifier;
        }
    }
}
