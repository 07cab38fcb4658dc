// Stand-in for the host CMS: arguments of TreeControllerBase.MenuRendering.
using System.Net.Http.Formatting;
using Umbraco.Web.Models.Trees;

namespace Umbraco.Web.Trees
{
    /// <summary>
    /// Arguments of <see cref="TreeControllerBase.MenuRendering"/>: the node and its menu, which
    /// handlers may change.
    /// </summary>
    public class MenuRenderingEventArgs : TreeRenderingEventArgs
    {
        public MenuRenderingEventArgs(string nodeId, MenuItemCollection menu, FormDataCollection queryStrings)
            : base(queryStrings)
        {
            NodeId = nodeId;
            Menu = menu;
        }

        /// <summary>The id of the node whose menu renders.</summary>
        public string NodeId { get; }

        public MenuItemCollection Menu { get; }
    }
}
