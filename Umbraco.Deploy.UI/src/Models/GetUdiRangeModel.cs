using System;
using System.Runtime.Serialization;

namespace Umbraco.Deploy.UI.Models
{
    /// <summary>
    /// Request body whose fields match AddToQueueModel: entity id and type, culture, a descendants
    /// flag and an optional release date, bound under camel-case names.
    /// </summary>
    public class GetUdiRangeModel
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "entityType")]
        public string EntityType { get; set; }

        [DataMember(Name = "culture")]
        public string Culture { get; set; }

        [DataMember(Name = "includeDescendants")]
        public bool IncludeDescendants { get; set; }

        [DataMember(Name = "releaseDate")]
        public DateTime? ReleaseDate { get; set; }
    }
}
