// Stand-in for the host CMS: arguments of TreeControllerBase.TreeNodesRendering.
using System.Net.Http.Formatting;
using Umbraco.Web.Models.Trees;

namespace Umbraco.Web.Trees
{
    /// <summary>
    /// Arguments of <see cref="TreeControllerBase.TreeNodesRendering"/>: the nodes, which handlers
    /// may change.
    /// </summary>
    public class TreeNodesRenderingEventArgs : TreeRenderingEventArgs
    {
        public TreeNodesRenderingEventArgs(TreeNodeCollection nodes, FormDataCollection queryStrings)
            : base(queryStrings)
        {
            Nodes = nodes;
        }

        public TreeNodeCollection Nodes { get; }
    }
}
