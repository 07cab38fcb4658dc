/*
 * Declares a discoverable content action for restoring a tree, which users can be granted as a
 * permission.
 */
using Umbraco.Core.Composing;
using Umbraco.Web.Actions;

namespace Umbraco.Deploy.UI.Actions
{
    /// <summary>
    /// Action for deploying a complete restore.
    /// </summary>
    public class ActionDeployTreeRestore : IAction, IDiscoverable
    {
        /// <summary>
        /// Stored permissions refer to this letter, so changing it detaches existing grants.
        /// </summary>
        public char Letter => 'Ψ';
        public string Alias => "deployTreeRestore";
        public string Category => "content";
        public string Icon => "download";
        /// <summary>
        /// False keeps this action out of the notifications users can subscribe to.
        /// </summary>
        public bool ShowInNotifier => false;
        public bool CanBePermissionAssigned => true;
    }
}
