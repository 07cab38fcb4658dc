// Stand-in for the host CMS: an entry of a back-office tree node's menu.
using System.Collections.Generic;
using System.Runtime.Serialization;
using Umbraco.Web.Actions;

namespace Umbraco.Web.Models.Trees
{
    /// <summary>
    /// An entry of a tree node's context menu.
    /// </summary>
    [DataContract(Name = "menuItem", Namespace = "")]
    public class MenuItem
    {
        public MenuItem(string alias, string name)
        {
            Alias = alias;
            Name = name;
        }

        /// <summary>
        /// Creates the entry of an action: alias, icon and action come from it.
        /// </summary>
        public MenuItem(IAction action, string name = "")
            : this(action.Alias, name)
        {
            Action = action;
            Icon = action.Icon;
        }

        /// <summary>The action behind the entry, if any.</summary>
        [IgnoreDataMember]
        public IAction Action { get; set; }

        [DataMember(Name = "alias", IsRequired = true)]
        public string Alias { get; set; }

        [DataMember(Name = "name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "icon")]
        public string Icon { get; set; }

        /// <summary>Whether a separator is shown before the entry.</summary>
        [DataMember(Name = "separator")]
        public bool SeparatorBefore { get; set; }

        /// <summary>Whether the entry opens a dialog.</summary>
        [DataMember(Name = "opensDialog")]
        public bool OpensDialog { get; set; }

        /// <summary>Data for the back office (e.g. the dialog view to launch).</summary>
        [DataMember(Name = "metaData")]
        public IDictionary<string, object> AdditionalData { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Makes the entry open the given view in a dialog with the given title.
        /// </summary>
        public void LaunchDialogView(string view, string dialogTitle)
        {
            OpensDialog = true;
            AdditionalData["actionView"] = view;
            AdditionalData["dialogTitle"] = dialogTitle;
        }
    }
}
