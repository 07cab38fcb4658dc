using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Resolves service connectors by entity type name.
    /// </summary>
    public interface IServiceConnectorFactory
    {
        /// <summary>
        /// Tries to get a service connector by its entity type.
        /// </summary>
        IServiceConnector GetConnector(string entityType);
    }
}
