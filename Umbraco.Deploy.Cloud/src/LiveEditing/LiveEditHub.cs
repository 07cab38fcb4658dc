/*
 * Empty SignalR hub; LiveEditController broadcasts file changes through its context.
 */
using Microsoft.AspNet.SignalR;

namespace Umbraco.Deploy.Cloud.LiveEditing
{
    public class LiveEditHub : Hub
    {
    }
}
