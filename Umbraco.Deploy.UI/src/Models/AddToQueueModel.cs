/*
 * Request body naming an entity by id and entity type, with a culture, a flag to include
 * descendants, and an optional release date, bound by camel-case member names.
 */
using System;
using System.Runtime.Serialization;

namespace Umbraco.Deploy.UI.Models
{
    public class AddToQueueModel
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
