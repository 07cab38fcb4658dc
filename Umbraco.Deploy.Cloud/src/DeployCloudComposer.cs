/*
 * Registers the Umbraco Cloud services for Deploy at full runtime level. Two app settings, read
 * once per app domain, pick the implementations: debug mode uses debug resolvers and logging-only
 * messaging, otherwise messaging goes through a folder or through an MSMQ bus. Compose lets the
 * base class register the component, adds the cloud configs, picks these services, registers the
 * portal and workspace services used in every mode, and then replaces the server messenger.
 */
namespace Umbraco.Deploy.Cloud
{
    using System;
    using System.Configuration;
    using System.IO;
    using Umbraco.Core;
    using Umbraco.Core.Composing;
    using Umbraco.Core.Configuration;
    using Umbraco.Core.Logging;
    using Umbraco.Core.Persistence;
    using Umbraco.Core.Scoping;
    using Umbraco.Core.Sync;
    using Umbraco.Deploy.Cloud.CloudPortal;
    using Umbraco.Deploy.Cloud.CloudPortal.Communication;
    using Umbraco.Deploy.Cloud.Configuration;
    using Umbraco.Deploy.Cloud.Messaging;
    using Umbraco.Deploy.Cloud.Messaging.Msmq;
    using Umbraco.Deploy.Cloud.Configuration.UI;
    using LightInject;
    using Rebus.Bus;
    using Umbraco.Deploy.Configuration;
    using Umbraco.Deploy.Configuration.UI;
    using Umbraco.Deploy.Disk;
    using Umbraco.Deploy.Environments;
    using Umbraco.Deploy.Security;
    using Umbraco.Web;

    /// <summary>
    /// Runs only at full runtime level. Upgrades use DeployCloudUpgradeComposer instead. It comes
    /// after DeployComposer so that these RegisterUnique calls replace its registrations.
    /// </summary>
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(DeployComposer))]
    [ComposeBefore(typeof(IUserComposer))]
    public sealed class DeployCloudComposer : ComponentComposer<DeployCloudComponent>
    {
        /// <summary>
        /// Read once per app domain, so changing the setting needs a restart. Only the exact
        /// lower-case string "true" turns debug on.
        /// </summary>
        internal static bool IsDebug { get; } = ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.IsDebug"] == "true";

        /// <summary>
        /// Like IsDebug, this is read once and needs an exact match, here "FileBased". It only
        /// matters when IsDebug is false.
        /// </summary>
        internal static bool IsRunningFileBased { get; } = ConfigurationManager.AppSettings["Umbraco.Cloud.Deploy.Messaging"] == "FileBased";

        public override void Compose(Composition composition)
        {
            base.Compose(composition);

            // cloud configurations
            composition.Configs.AddDeployCloudConfigs();

            // licence
            composition.RegisterUnique<ILicensing, CloudLicencing>();

            // Debug takes priority: when both settings are on, the messaging setting is ignored
            // and no file or MSMQ messaging is built.
            if (IsDebug)
            {
                composition.RegisterUnique<IResolvePortalUrl, DebugPortalUrlResolver>();
                composition.RegisterUnique<IMessagingService, DebugMessagingService>();
                composition.RegisterUnique<ICurrentEnvironmentInfo, DebugCurrentEnvironmentInfo>();
            }
            else
            {
                composition.RegisterUnique<IResolvePortalUrl, StaticFlagPortalUrlResolver>();
                composition.RegisterUnique<ICurrentEnvironmentInfo, UmbracoCloudCurrentEnvironmentInfo>();

                if (IsRunningFileBased)
                {
                    // HOME is used when set. Otherwise the folder falls back to the site root
                    // above any bin folder, e.g. C:\site\bin\x becomes
                    // C:\site\data\UmbracoCloudDeploymentSiteExtension.
                    var baseFolder = System.Environment.GetEnvironmentVariable("HOME") ?? PathExtensions.GetRootDirectory(AppDomain.CurrentDomain);
                    var folder = Path.Combine(baseFolder, "data", "UmbracoCloudDeploymentSiteExtension");

                    // The folder path is computed once while Compose runs and captured by the
                    // lambda. Singleton means every resolve shares one FileMessagingService for
                    // that folder.
                    composition.Register<IMessagingService>(factory => new FileMessagingService(folder), Lifetime.Singleton);
                }
                else
                {
                    // the platform's messaging service: the requests of CmsArtifactsMessagingService over the MSMQ bus
                    composition.Register<IMessagingService>(factory =>
                    {
                        // The Rebus bus lives in its own LightInject container, so its
                        // registrations stay out of Umbraco's container. This lambda runs only on
                        // the first resolve of IMessagingService and, being a singleton, only
                        // once.
                        var busContainer = new ServiceContainer();
                        // ICurrentEnvironmentInfo comes from the main factory, so in this branch
                        // it is the UmbracoCloudCurrentEnvironmentInfo registered above.
                        busContainer.RegisterRebusWithMsmq(factory.GetInstance<ICurrentEnvironmentInfo>());
                        return new CmsArtifactsMessagingService(factory.GetInstance<ILogger>(), busContainer.GetInstance<IBus>());
                    }, Lifetime.Singleton);
                }
            }

            // These four registrations apply in every mode, whichever branch ran above.
            composition.RegisterUnique<ICloudPortalService, CloudPortalService>();
            composition.RegisterUnique<IRetrieveUserPermissions, CloudPortalUserPermissionService>();
            composition.RegisterUnique<IWorkspaces, UmbracoCloudWorkspaces>();

            composition.RegisterUnique<IClientConfigurationInfoFactory, UmbracoCloudClientConfigurationInfoFactory>();

            // It runs last in Compose, so its messenger factory is the one set by this composer
            // after the service registrations.
            DisableColdBootStartOptions(composition);
        }

        /// <summary>
        /// Replaces the server messenger with a batched database messenger that uses default
        /// options.
        /// </summary>
        private static void DisableColdBootStartOptions(Composition composition)
        {
            composition.SetServerMessenger(factory =>
            {
                // The dependencies are resolved inside the factory when the messenger is first
                // needed, not while composing, so they come from the finished container.
                var runtimeState = factory.GetInstance<IRuntimeState>();
                var databaseFactory = factory.GetInstance<IUmbracoDatabaseFactory>();
                var globalSettings = factory.GetInstance<IGlobalSettings>();
                var logger = factory.GetInstance<IProfilingLogger>();
                var scopeProvider = factory.GetInstance<IScopeProvider>();
                var sqlContext = factory.GetInstance<ISqlContext>();

                return new BatchedDatabaseServerMessenger(
                        runtimeState,
                        databaseFactory,
                        scopeProvider,
                        sqlContext,
                        logger,
                        globalSettings,
                        new DatabaseServerMessengerOptions());
            });
        }
    }
}
