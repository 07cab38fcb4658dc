/*
 * Holds four settable data type fields with no logic of its own.
 */
using System;
using Umbraco.Core.Models;

namespace Umbraco.Deploy.Cloud.Models
{
    internal class SimpleDataTypeDefinition
    {
        public int NodeId { get; set; }
        public Guid UniqueID { get; set; }
        public string PropertyEditorAlias { get; set; }
        public string Text { get; set; }
    }
}
