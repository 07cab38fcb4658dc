using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Connectors.ServiceConnectors
{
    /// <summary>
	/// Provides Umbraco.Deploy service connectors.
	/// </summary>
	/// <remarks>
	/// <para>Note that service connectors are executed in the order in which they are listed, for a given entity type.</para>
	/// </remarks>
	public interface IServiceConnectorFactory
	{
		/// <summary>
		/// Gets the service connector for an entity type.
		/// </summary>
		/// <param name="entityType">The entity type.</param>
		/// <returns>The service connector.</returns>
		IServiceConnector GetConnector(string entityType);
	}
}
