/*
 * Maps one row of the umbracoDeployDependency table through NPoco: a link from a source UDI to a
 * target UDI, with an ordering flag and an integer mode. ExplicitColumns means only the attributed
 * properties are mapped, and both UDI lengths come from SignatureDto constants.
 */
using NPoco;
using Umbraco.Core.Persistence.DatabaseAnnotations;

namespace Umbraco.Deploy.Persistence
{
    [TableName("umbracoDeployDependency")]
    [ExplicitColumns]
    [PrimaryKey("sourceUdi", AutoIncrement = false)]
    internal class DependencyDto
    {
        [Column("sourceUdi")]
        [PrimaryKeyColumn(Name = "PK_deployDependency", AutoIncrement = false, OnColumns = "sourceUdi, targetUdi", Clustered = true)]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        [Length(SignatureDto.SourceUdiFieldSize)]
        public string SourceUdi { get; set; }

        [Column("targetUdi")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        [Length(SignatureDto.TargetUdiFieldSize)]
        public string TargetUdi { get; set; }

        [Column("ordering")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public bool Ordering { get; set; }

        [Column("mode")]
        [NullSetting(NullSetting = NullSettings.NotNull)]
        public int Mode { get; set; }
    }
}
