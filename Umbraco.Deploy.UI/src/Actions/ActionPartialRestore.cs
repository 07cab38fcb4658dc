/*
 * Declares a discoverable content action for a partial restore, assignable to users as a
 * permission.
 */
using Umbraco.Core.Composing;
using Umbraco.Web.Actions;

namespace Umbraco.Deploy.UI.Actions
{
    /// <summary>
    /// Action for deploying a partial restore.
    /// </summary>
    public class ActionPartialRestore : IAction, IDiscoverable
    {
        public char Letter => 'Ø';
        public string Alias => "deployPartialRestore";
        public string Category => "content";
        public string Icon => "download";
        public bool ShowInNotifier => false;
        public bool CanBePermissionAssigned => true;
    }
}
