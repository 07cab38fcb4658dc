using Microsoft.AspNet.SignalR;
using Umbraco.Deploy.UI.Security;

namespace Umbraco.Deploy.UI
{
    /// <summary>
    /// Represents the restore process UI hub.
    /// </summary>
    [NoContentLocalRequestOrHubAuthorize]
    public class RestoreHub : Hub<IRestoreHub>
    { }
}
