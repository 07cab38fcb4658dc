/*
 * Registers, at the upgrade runtime level only, the portal service, its HTTP client factory, a
 * per-request context facade and the portal URL and environment info services. No messaging
 * service is registered here.
 */
namespace Umbraco.Deploy.Cloud
{
    using Umbraco.Core;
    using Umbraco.Core.Composing;
    using Umbraco.Deploy.Cloud.CloudPortal;
    using Umbraco.Deploy.Cloud.CloudPortal.Communication;
    using Umbraco.Deploy.Cloud.Configuration;
    using Umbraco.Deploy.Environments;
    using Umbraco.Deploy.Facade;

    /// <summary>
    /// Limited to the upgrade runtime level. It registers the subset of services the upgrade needs,
    /// with the same debug switch as DeployCloudComposer.
    /// </summary>
    [RuntimeLevel(MinLevel = RuntimeLevel.Upgrade, MaxLevel = RuntimeLevel.Upgrade)]
    [ComposeBefore(typeof(IUserComposer))]
    internal class DeployCloudUpgradeComposer : ComponentComposer<DeployCloudUpgradeComponent>
    {
        public override void Compose(Composition composition)
        {
            base.Compose(composition);

            composition.RegisterUnique<ICloudPortalService, CloudPortalService>();
            composition.RegisterUnique<ICloudPortalHttpClientFactory, CloudPortalHttpClientFactory>();
            // Lifetime.Request gives one facade per HTTP request, unlike the single shared
            // instances from RegisterUnique.
            composition.Register<IUmbracoContextFacade, UmbracoContextFacade>(Lifetime.Request);

            // This reads the same cached flag as DeployCloudComposer, so both composers choose the
            // same resolver and environment info types.
            if (DeployCloudComposer.IsDebug)
            {
                composition.RegisterUnique<IResolvePortalUrl, DebugPortalUrlResolver>();
                composition.RegisterUnique<ICurrentEnvironmentInfo, DebugCurrentEnvironmentInfo>();
            }
            else
            {
                composition.RegisterUnique<IResolvePortalUrl, StaticFlagPortalUrlResolver>();
                composition.RegisterUnique<ICurrentEnvironmentInfo, UmbracoCloudCurrentEnvironmentInfo>();
            }
        }
    }
}
