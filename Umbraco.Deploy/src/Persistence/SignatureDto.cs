/*
 * Maps one row of umbracoDeploySignature for NPoco, keyed by the udi string. The dependency list
 * is filled by a one-to-many fetch and is not written back as a column.
 */
using System.Collections.Generic;
using NPoco;
using Umbraco.Core.Persistence.DatabaseAnnotations;

namespace Umbraco.Deploy.Persistence
{
    [TableName("umbracoDeploySignature")]
    [PrimaryKey("udi", AutoIncrement = false)]
    [ExplicitColumns]
    internal class SignatureDto
    {

        /// <summary>
        /// Udi uses SourceUdiFieldSize as its column length.
        /// </summary>
        public const int SourceUdiFieldSize = 64;
        public const int TargetUdiFieldSize = 512;

        [Column("udi")]
        [PrimaryKeyColumn(Name = "PK_deploySignature", AutoIncrement = false, Clustered = true)]
        [Length(SourceUdiFieldSize)]
        public string Udi { get; set; }

        [Column("nodeId")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public int NodeId { get; set; }

        [Column("checksum")]
        [Length(64)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public string Checksum { get; set; }

        /// <summary>
        /// Starts as an empty list, so a signature with no dependency rows never has a null list.
        /// </summary>
        [ResultColumn]
        public List<DependencyDto> DependencyDtos { get; set; } = new List<DependencyDto>();
    }
}
