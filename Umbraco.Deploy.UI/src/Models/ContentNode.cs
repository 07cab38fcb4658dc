using System.Collections.Generic;

namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// Recursive tree node: a Udi string, name and icon, plus a nested list of child nodes.
    /// </summary>
    public class ContentNode
    {
        public string Udi { get; set; }
        public string Name { get; set; }
        public List<ContentNode> Children { get; set; }
        public string Icon { get; set; }
    }
}
