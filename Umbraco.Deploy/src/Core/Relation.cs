using Umbraco.Core;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Represents a relation between two entities, as it travels in a manifest or a package.
    /// </summary>
    /// <remarks>
    /// <para>The source is the parent and the target is the child of the relation on the CMS side.</para>
    /// </remarks>
    public class Relation
    {
        /// <summary>
        /// Gets or sets the way the relation is deployed.
        /// </summary>
        public RelationMode Mode { get; set; }

        /// <summary>
        /// Gets or sets the udi of the relation type.
        /// </summary>
        public GuidUdi TypeUdi { get; set; }

        /// <summary>
        /// Gets or sets the udi of the source (parent) entity.
        /// </summary>
        public GuidUdi SourceUdi { get; set; }

        /// <summary>
        /// Gets or sets the udi of the target (child) entity.
        /// </summary>
        public GuidUdi TargetUdi { get; set; }

        /// <summary>
        /// Gets or sets the comment of the relation.
        /// </summary>
        public string Comment { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{Mode} {TypeUdi}: {SourceUdi} -> {TargetUdi}";
        }
    }
}
