using System.Collections.Generic;

namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// A deploy request that also carries the list of items to deploy.
    /// </summary>
    public class InstantDeployModel : DeployModel
    {
        public IEnumerable<DeployItem> Items { get; set; }
    }
}
