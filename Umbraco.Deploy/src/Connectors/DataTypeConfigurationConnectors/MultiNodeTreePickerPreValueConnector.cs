/*
 * Claims the multi node tree picker alias with the inherited pass-through serialization, and is
 * kept out of type scanning by its attribute.
 */
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.PropertyEditors;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors
{
    /// <summary>
    /// Provides a content picker value connector.
    /// </summary>
    [HideFromTypeFinder]
    public class MultiNodeTreePickerPreValueConnector : DataTypeConfigurationConnectorBase2
    {
        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { "Umbraco.MultiNodeTreePicker" };
    }
}
