using System.Runtime.Serialization;

namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// Identifies an entity by Udi string and culture, together with the workspace URL to compare
    /// it against.
    /// </summary>
    public class GetComparisonModel
    {
        [DataMember(Name = "udi")]
        public string Udi { get; set; }

        [DataMember(Name = "culture")]
        public string Culture { get; set; }

        [DataMember(Name = "workspaceUrl")]
        public string WorkspaceUrl { get; set; }
    }
}
