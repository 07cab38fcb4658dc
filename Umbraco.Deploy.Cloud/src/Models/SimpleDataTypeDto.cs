namespace Umbraco.Deploy.Cloud.Models
{
    using System;
    using NPoco;

    /// <summary>
    /// Row shape that NPoco fills by mapping the columns nodeId, propertyEditorAlias, uniqueId and
    /// text onto these properties.
    /// </summary>
    internal class SimpleDataTypeDto
    {
        [Column("nodeId")]
        public int NodeId { get; set; }

        [Column("propertyEditorAlias")]
        public string PropertyEditorAlias { get; set; }

        [Column("uniqueId")]
        public Guid UniqueId { get; set; }

        [Column("text")]
        public string Text { get; set; }
    }
}
