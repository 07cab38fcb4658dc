// Stand-in for the host CMS: the progress of one install step.
using System.Collections.Generic;

namespace Umbraco.Web.Install.Models
{
    /// <summary>
    /// Whether an install step is complete, with the data it saved.
    /// </summary>
    public class InstallTrackingItem
    {
        public InstallTrackingItem(string name, int serverOrder)
        {
            Name = name;
            ServerOrder = serverOrder;
        }

        public string Name { get; set; }

        /// <summary>The step's place in the installation order.</summary>
        public int ServerOrder { get; set; }

        public bool IsComplete { get; set; }

        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }
}
