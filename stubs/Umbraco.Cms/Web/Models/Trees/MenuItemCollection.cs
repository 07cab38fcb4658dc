// Stand-in for the host CMS: the menu of a back-office tree node.
using System.Runtime.Serialization;

namespace Umbraco.Web.Models.Trees
{
    /// <summary>
    /// The context menu of a tree node.
    /// </summary>
    [DataContract(Name = "menuItems", Namespace = "")]
    public class MenuItemCollection
    {
        /// <summary>The alias of the entry run when the node is clicked, if any.</summary>
        [DataMember(Name = "defaultAlias")]
        public string DefaultMenuAlias { get; set; }

        [DataMember(Name = "menuItems")]
        public MenuItemList Items { get; } = new MenuItemList();
    }
}
