// Stand-in for the host CMS: the nodes returned by a back-office tree.
using System.Collections.Generic;

namespace Umbraco.Web.Models.Trees
{
    /// <summary>
    /// Nodes of a back-office tree.
    /// </summary>
    public class TreeNodeCollection : List<TreeNode>
    {
    }
}
