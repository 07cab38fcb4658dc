using System;
using System.Collections.Generic;
using Umbraco.Core.Models;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.Services
{
    /// <summary>
    /// Container queries and writes used by service connectors. The containerEntityType argument
    /// selects which kind of container tree is used.
    /// </summary>
    public interface IContainerConnectorHelper
    {
        /// <summary>
        /// Gets a container.
        /// </summary>
        EntityContainer GetContainer(string containerEntityType, int id);

        /// <summary>
        /// Gets a container.
        /// </summary>
        EntityContainer GetContainer(string containerEntityType, Guid id);

        /// <summary>
        /// Gets all containers.
        /// </summary>
        IEnumerable<EntityContainer> GetAllContainers(string containerEntityType);

        /// <summary>
        /// Gets the direct child containers of a container.
        /// </summary>
        IEnumerable<EntityContainer> GetChildrenContainers(string containerEntityType, int id);

        /// <summary>
        /// Gets the direct child data type of a container.
        /// </summary>
        IEnumerable<IDataType> GetChildrenDataTypes(int id);

        /// <summary>
        /// Gets the direct child document types of a container.
        /// </summary>
        IEnumerable<IContentType> GetChildrenDocumentTypes(int id);

        /// <summary>
        /// Gets the direct child media types of a container.
        /// </summary>
        IEnumerable<IMediaType> GetChildrenMediaTypes(int id);

        /// <summary>
        /// Saves a container.
        /// </summary>
        void SaveContainer(string entityType, EntityContainer container);
    }
}
