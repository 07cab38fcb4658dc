/*
 * Declares a back-office content action that Umbraco finds through IDiscoverable and that can be
 * granted to users as a permission.
 */
using Umbraco.Core.Composing;
using Umbraco.Web.Actions;

namespace Umbraco.Deploy.UI.Actions
{
    /// <summary>
    /// Action for deploying a complete restore.
    /// </summary>
    public class ActionDeployRestore : IAction, IDiscoverable
    {
        /// <summary>
        /// The letter is the character stored in user permission sets for this action.
        /// </summary>
        public char Letter => 'Q';
        public string Alias => "deployRestore";
        public string Category => "content";
        public string Icon => "download";
        public bool ShowInNotifier => false;
        public bool CanBePermissionAssigned => true;
    }
}
