/*
 * Declares a discoverable content action for queueing items for transfer, assignable as a user
 * permission.
 */
using Umbraco.Core.Composing;
using Umbraco.Web.Actions;

namespace Umbraco.Deploy.UI.Actions
{
    /// <summary>
    /// Action to queue for transfer.
    /// </summary>
    public class ActionQueueForTransfer : IAction, IDiscoverable
    {
        public char Letter => 'T';
        public string Alias => "deployQueueForTransfer";
        public string Category => "content";
        /// <summary>
        /// Uses a Deploy-specific icon rather than a standard one.
        /// </summary>
        public string Icon => "umb-deploy";
        public bool ShowInNotifier => false;
        public bool CanBePermissionAssigned => true;
    }
}
