/*
 * Configures and starts a one-way Rebus bus on the LightInject container, in one of two ways. Both
 * first register this assembly's message handlers, log through Serilog's global logger, and use an
 * in-memory transport when running locally. The file-system variant routes two site extension
 * commands to one queue, using Newtonsoft JSON and fixed type names. The MSMQ variant routes the
 * three request types that CmsArtifactsMessagingService sends to another queue, using the custom
 * JSON serializer.
 */
namespace Umbraco.Deploy.Cloud.Messaging
{
    using LightInject;
    using Rebus.Config;
    using Rebus.Handlers;
    using Rebus.Serialization.Custom;
    using Rebus.Serialization.Json;
    using Rebus.Transport.FileSystem;
    using Rebus.Transport.InMem;
    using Concorde.Messaging.Contracts.Messages;
    using Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Email;
    using Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Git;
    using Umbraco.Deploy.Environments;
    using Rebus.Routing.TypeBased;
    using Umbraco.Deploy.Cloud.Messaging.Msmq;
    using Rebus.Transport;
    using Umbraco.Deploy.Cloud.Messaging.Serialization;
    using Serilog;


    public static class ServiceContainerExtensions
    {
        /// <summary>
        /// Registers rebus based on file system queues
        /// </summary>
        /// <param name="container"></param>
        /// <param name="currentEnvironment"></param>
        /// <param name="baseFolder"></param>
        public static void RegisterRebusWithFileBasedQueues(this IServiceContainer container, ICurrentEnvironmentInfo currentEnvironment, string baseFolder)
        {
            // Handlers are put into the container before the bus is configured and started.
            RegisterHandlers(container);

            Configure.With(new UmbracoRebusLightInjectAdaptor(container))
                .Logging(l => l.Serilog(Log.Logger))
                .Transport(t =>
                {
                    if (currentEnvironment.IsRunningLocal)
                    {
                        // Each call creates its own InMemNetwork, so local messages stay within
                        // that one network instance.
                        t.UseInMemoryTransportAsOneWayClient(new InMemNetwork());
                    }
                    else
                    {
                        // As a one-way client the bus only sends, using baseFolder as the
                        // file-system queue location, and it has no input queue of its own.
                        t.UseFileSystemAsOneWayClient(baseFolder);
                    }
                })
                .Routing(r => r.TypeBased()
                                .Map<ApplyChangesFromWwwRootToRepositoryCommand>("siteext-input-queue")
                                .Map<SendEmailCommand>("siteext-input-queue"))
                .Serialization(s => s.UseNewtonsoftJson(JsonInteroperabilityMode.PureJson))
                .Serialization(s => s.UseCustomMessageTypeNames()
                                .AddWithCustomName<ApplyChangesFromWwwRootToRepositoryCommand>("Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Git.ApplyChangesFromWwwRootToRepositoryCommand, Umbraco.Cloud.Deployment.SiteExtension.Messages.External")
                                .AddWithCustomName<SendEmailCommand>("Umbraco.Cloud.Deployment.SiteExtension.Messages.External.Email.SendEmailCommand, Umbraco.Cloud.Deployment.SiteExtension.Messages.External"))
                .Start();
        }

        /// <summary>
        /// Registers rebus based on msmq queues
        /// </summary>
        /// <param name="container"></param>
        /// <param name="currentEnvironment"></param>
        public static void RegisterRebusWithMsmq(this IServiceContainer container, ICurrentEnvironmentInfo currentEnvironment)
        {
            RegisterHandlers(container);

            Configure.With(new UmbracoRebusLightInjectAdaptor(container))
                .Logging(l => l.Serilog(Log.Logger))
                .Transport(t =>
                {
                    if (currentEnvironment.IsRunningLocal)
                    {
                        t.UseInMemoryTransportAsOneWayClient(new InMemNetwork());
                    }
                    else
                    {
                        // Uses MSMQ as a one-way client; the destination queue comes from the
                        // routing below.
                        t.UseMsmqAsOneWayClient();
                    }
                })
                .Routing(r => r.TypeBased()
                                .Map<SendEditorInviteRequest>("concorde.mainservice.receiver")
                                .Map<CopyAndCommitFilesWithIdentifierRequest>("concorde.mainservice.receiver")
                                .Map<RemoveAndCommitFilesWithIdentifierRequest>("concorde.mainservice.receiver"))
                .Serialization(s => s.UseJsonSerializer())
                .Start();
        }

        static void RegisterHandlers(IServiceContainer container)
        {
            // Registers every type in this assembly whose service type is a closed
            // IHandleMessages<T>. The second argument, the implementing type, is not used as a
            // filter.
            container.RegisterAssembly(typeof(ServiceContainerExtensions).Assembly, (serviceType, _) => serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(IHandleMessages<>));
        }
    }
}
