using Microsoft.AspNet.SignalR;
using Umbraco.Deploy.UI.Security;

namespace Umbraco.Deploy.UI
{
    /// <summary>
    /// Represents the deploy process UI hub.
    /// </summary>
    /// <remarks>
    /// <para>This hub takes care of the synchronization dialog in the UI, which is launched when deploying
    /// content or media items.</para>
    /// </remarks>
    [UmbracoHubAuthorize]
    public class DeployHub : Hub<IDeployHub>
    { }
}
