using System.Runtime.Serialization;

namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// Identifies a queued entry to remove by its Udi string and culture.
    /// </summary>
    public class RemoveFromQueueModel
    {
        [DataMember(Name = "udi")]
        public string Udi { get; set; }

        [DataMember(Name = "culture")]
        public string Culture { get; set; }
    }
}
