// Stand-in for the host CMS: a node of a back-office tree.
using System.Runtime.Serialization;

namespace Umbraco.Web.Models.Trees
{
    /// <summary>
    /// A node of a back-office tree.
    /// </summary>
    [DataContract(Name = "node", Namespace = "")]
    public class TreeNode
    {
        public TreeNode(string nodeId, string parentId, string menuUrl)
        {
            Id = nodeId;
            ParentId = parentId;
            MenuUrl = menuUrl;
        }

        [DataMember(Name = "id", IsRequired = true)]
        public object Id { get; private set; }

        [DataMember(Name = "parentId", IsRequired = true)]
        public object ParentId { get; private set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "icon")]
        public string Icon { get; set; }

        [DataMember(Name = "hasChildren")]
        public bool HasChildren { get; set; }

        /// <summary>The URL that returns the node's menu.</summary>
        [DataMember(Name = "menuUrl")]
        public string MenuUrl { get; set; }

        /// <summary>The URL that returns the node's children.</summary>
        [DataMember(Name = "childNodesUrl")]
        public string ChildNodesUrl { get; set; }

        /// <summary>The node's entity key, for entity nodes.</summary>
        [DataMember(Name = "key")]
        public System.Guid? Key { get; set; }

        /// <summary>The object type of the node's entity, for entity nodes.</summary>
        [DataMember(Name = "objectType")]
        public System.Guid? ObjectType { get; set; }
    }
}
