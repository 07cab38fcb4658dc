/*
 * Maps one row of umbracoDeployTransferQueue for NPoco; only properties with Column attributes are
 * mapped. The key is userId, udi and culture together, so one user can queue the same item once
 * per culture.
 */
using System;
using NPoco;
using Umbraco.Core.Persistence.DatabaseAnnotations;

namespace Umbraco.Deploy.Persistence
{
    [TableName(TableName)]
    [PrimaryKey(new[] { "userId", "udi", "culture" }, AutoIncrement = false)]
    [ExplicitColumns]
    internal class QueueItemDto
    {
        public const string TableName = "umbracoDeployTransferQueue";

        // This attribute declares the clustered key on all three columns, not just userId.
        [Column("userId")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        [PrimaryKeyColumn(Name = "PK_deployTransferQueue", AutoIncrement = false, Clustered = true, OnColumns = "userId, udi, culture")]
        public int UserId { get; set; }

        [Column("udi")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        [Length(64)]
        public string Udi { get; set; }

        // Culture is part of the key and cannot be null, so every row needs a culture string.
        [Column("culture")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        [Length(84)]
        public string Culture { get; set; }

        [Column("name")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        [Length(255)]
        public string Name { get; set; }

        [Column("selector")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        [Length(50)]
        public string Selector { get; set; }

        // ReleaseDate is the only column that may be null.
        [Column("releaseDate")]
        [NullSetting(NullSetting = NullSettings.Null)]
        public DateTime? ReleaseDate { get; set; }
    }
}
