namespace Umbraco.Deploy.Connectors.GridCellValueConnectors.Services
{
	/// <summary>
	/// Provides access to GridEditorsConfig static configuration.
	/// </summary>
	/// <remarks>
	/// <para>Should be a service but isn't, so this interface exists mostly for testing.</para>
	/// </remarks>
	public interface IGridHelper
	{
		/// <summary>
		/// Gets the view for a grid cell editor.
		/// </summary>
		/// <param name="alias">The editor alias.</param>
		/// <returns>The corresponding view.</returns>
		string GetViewForEditor(string alias);
	}
}
