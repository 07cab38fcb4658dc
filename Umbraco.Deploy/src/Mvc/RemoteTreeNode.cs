namespace Umbraco.Deploy.Mvc
{
    /// <summary>
    /// A tree node as reported by a remote environment; Id and ParentId are strings so any node
    /// identifier form can be sent.
    /// </summary>
    public class RemoteTreeNode
    {
        /// <summary>
        /// Gets or sets the tree node identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the tree node identifier of the parent node.
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// Gets or sets the title of the tree node.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the icon of the tree node.
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the tree node has children.
        /// </summary>
        public bool HasChildren { get; set; }
    }
}
