using System.Collections.Generic;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors
{
    /// <summary>
    /// Provides the default data type configuration connector that does not transform anything.
    /// </summary>
    public class DefaultDataTypeConfigurationConnector : DataTypeConfigurationConnectorBase2
    {
        /// <summary>
        /// The wildcard alias marks this as the catch-all connector for editors with none of their
        /// own.
        /// </summary>
        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { "*" };
    }
}
