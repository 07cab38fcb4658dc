using System;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors.Services
{
    /// <summary>
    /// Provides grid cell value connectors.
    /// </summary>
    /// <remarks>
    /// <para>The recommended way to implement <see cref="IGridCellValueConnectorFactory"/> is by deriving from
    /// <see cref="TypedCollectionBuilderBase{TBuilder,TCollection,TItem}"/>, so as to register connectors inside of
    /// Umbraco.Deploy's <see cref="DeployGridCellValueConnectorCollection"/>. Other implementations could register
    /// connectors differently.</para>
    /// <para>Note that connectors can always be overriden with custom converters.</para>
    /// </remarks>
    public interface IGridCellValueConnectorFactory
    {
        /// <summary>
        /// Gets the IGridCellValueConnector corresponding to the specified editor alias.
        /// </summary>
        /// <param name="alias">The grid editor alias.</param>
        /// <returns>The corresponding grid cell value connector, or null if none was found.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="alias"/> is <c>null</c></exception>
        IGridCellValueConnector GetGridCellConnector(string alias);
    }
}
