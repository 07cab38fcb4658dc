/*
 * Registers the deploy UI's services and component when the runtime reaches Run level, composing
 * after the two deploy composers. SignalR hub contexts feed a SignalRProgress singleton, which
 * becomes the progress sink of the WorkEnvironment, so work item progress is pushed to browser
 * clients.
 */
using Microsoft.AspNet.SignalR;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Configuration.UI;
using Umbraco.Deploy.UI.Tree;
using Umbraco.Deploy.Work;
using Umbraco.Deploy.Work.WorkItems;
using Umbraco.Web.Sections;

namespace Umbraco.Deploy.UI
{
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(DeployComposer))]
    [ComposeAfter(typeof(PostDeployComposer))]
    public sealed class DeployUiComposer : ComponentComposer<DeployUiComponent>
    {
        public override void Compose(Composition composition)
        {
            // The base registration adds DeployUiComponent, whose Initialize starts the
            // TreeIntegration registered below.
            base.Compose(composition);

            // manage our SignalR hubs
            composition.Register(_ => GlobalHost.ConnectionManager.GetHubContext<DeployHub, IDeployHub>(), Lifetime.Singleton);
            // Each hub context is fetched from GlobalHost when first resolved and is then shared
            // as a singleton.
            composition.Register(_ => GlobalHost.ConnectionManager.GetHubContext<RestoreHub, IRestoreHub>(), Lifetime.Singleton);
            composition.Register<System.IProgress<WorkProgress>, SignalRProgress>(Lifetime.Singleton);

            // append ourselves to sections
            composition.WithCollectionBuilder<SectionCollectionBuilder>().Append<DeploySection>();
            // WorkEnvironment is built by hand so it receives the IProgress<WorkProgress>
            // registered above, together with the logger.
            composition.Register(factory => new WorkEnvironment(factory.GetInstance<System.IProgress<WorkProgress>>(), factory.GetInstance<ILogger>()), Lifetime.Singleton);

            // register umbraco client configuration
            composition.RegisterUnique<ClientConfigurationInfoFactory>();

            // register umbraco tree integration, kicks in when we boot
            composition.RegisterUnique<TreeIntegration>();
        }
    }
}
