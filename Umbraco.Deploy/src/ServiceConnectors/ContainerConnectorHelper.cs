/*
 * Routes container operations to the Umbraco service that owns each kind of container. Document
 * type and media type containers go to the content type service, and data type containers go to
 * the data type service. Most methods switch on the UDI entity type string and throw
 * NotSupportedException for any other value. The child data type, document type and media type
 * lookups take a container id directly. Saving turns a failed attempt into an exception and wraps
 * an InvalidOperationException into an EnvironmentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Used by containers in connectors.
    /// </summary>
    public class ContainerConnectorHelper
    {
        /// <summary>
        /// Every switch below dispatches to one of these three services; the constructor rejects
        /// null for each, so none is null afterwards.
        /// </summary>
        private readonly IDataTypeService _dataTypeService;
        private readonly IContentTypeService _contentTypeService;
        private readonly IEntityService _entityService;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContainerConnectorHelper"/> class.
        /// </summary>
        public ContainerConnectorHelper(IDataTypeService dataTypeService, IContentTypeService contentTypeService, IEntityService entityService)
        {
            if (dataTypeService == null) throw new ArgumentNullException(nameof(dataTypeService));
            if (contentTypeService == null) throw new ArgumentNullException(nameof(contentTypeService));
            if (entityService == null) throw new ArgumentNullException(nameof(entityService));

            _dataTypeService = dataTypeService;
            _contentTypeService = contentTypeService;
            _entityService = entityService;
        }

        /// <summary>
        /// Gets a container.
        /// </summary>
        public EntityContainer GetContainer(string containerEntityType, int id)
        {
            EntityContainer container;
            // Only the three container entity type constants are handled; any other string,
            // including null, reaches the default branch.
            switch (containerEntityType)
            {
                case Constants.UdiEntityType.DocumentTypeContainer:
                    container = _contentTypeService.GetContentTypeContainer(id);
                    break;
                case Constants.UdiEntityType.MediaTypeContainer:
                    container = _contentTypeService.GetMediaTypeContainer(id);
                    break;
                case Constants.UdiEntityType.DataTypeContainer:
                    container = _dataTypeService.GetContainer(id);
                    break;
                default:
                    throw new NotSupportedException($"Unexpected entity type {containerEntityType}.");
            }
            // The service result is returned unchanged, with no null check of its own.
            return container;
        }

        /// <summary>
        /// Gets a container.
        /// </summary>
        public EntityContainer GetContainer(string containerEntityType, Guid id)
        {
            // Same routing as the int overload, but keyed by the container's Guid.
            EntityContainer container;
            switch (containerEntityType)
            {
                case Constants.UdiEntityType.DocumentTypeContainer:
                    container = _contentTypeService.GetContentTypeContainer(id);
                    break;
                case Constants.UdiEntityType.MediaTypeContainer:
                    container = _contentTypeService.GetMediaTypeContainer(id);
                    break;
                case Constants.UdiEntityType.DataTypeContainer:
                    container = _dataTypeService.GetContainer(id);
                    break;
                default:
                    throw new NotSupportedException($"Unexpected entity type {containerEntityType}.");
            }
            return container;
        }

        /// <summary>
        /// Gets all containers.
        /// </summary>
        public IEnumerable<EntityContainer> GetAllContainers(string containerEntityType)
        {
            switch (containerEntityType)
            {
                case Constants.UdiEntityType.DocumentTypeContainer:
                    // An empty id array, not null, is passed for every kind, and this method's
                    // result is described as all containers of that kind.
                    return _contentTypeService.GetContentTypeContainers(new int[0]);
                case Constants.UdiEntityType.MediaTypeContainer:
                    return _contentTypeService.GetMediaTypeContainers(new int[0]);
                case Constants.UdiEntityType.DataTypeContainer:
                    return _dataTypeService.GetContainers(new int[0]);
                default:
                    throw new NotSupportedException($"Unexpected entity type {containerEntityType}.");
            }
        }

        /// <summary>
        /// Gets a container's child containers.
        /// </summary>
        public IEnumerable<EntityContainer> GetChildrenContainers(string containerEntityType, int id)
        {
            // Children are fetched through the entity service whatever the kind, so their ids can
            // include non-container entities; the kind-specific call below resolves the containers
            // among them.
            var childEntitiesIds = _entityService.GetChildren(id).Select(x => x.Id).ToArray();
            switch (containerEntityType)
            {
                case Constants.UdiEntityType.DocumentTypeContainer:
                    return _contentTypeService.GetContentTypeContainers(childEntitiesIds);
                case Constants.UdiEntityType.MediaTypeContainer:
                    return _contentTypeService.GetMediaTypeContainers(childEntitiesIds);
                case Constants.UdiEntityType.DataTypeContainer:
                    return _dataTypeService.GetContainers(childEntitiesIds);
                default:
                    throw new NotSupportedException($"Unexpected entity type {containerEntityType}.");
            }
        }

        /// <summary>
        /// Gets a container's child data types.
        /// </summary>
        public IEnumerable<IDataTypeDefinition> GetChildrenDataTypes(int id)
        {
            // Loads every data type definition and filters them in memory by ParentId, so the cost
            // grows with the total number of data types.
            return _dataTypeService.GetAllDataTypeDefinitions().Where(x => x.ParentId == id);
        }

        /// <summary>
        /// Gets a container's child document types.
        /// </summary>
        public IEnumerable<IContentType> GetChildrenDocumentTypes(int id)
        {
            return _contentTypeService.GetContentTypeChildren(id);
        }

        /// <summary>
        /// Gets a container's child media types.
        /// </summary>
        public IEnumerable<IMediaType> GetChildrenMediaTypes(int id)
        {
            return _contentTypeService.GetMediaTypeChildren(id);
        }

        public void SaveContainer(string entityType,EntityContainer container)
        {
            // The message is built before the try so that both the failed-result throw and the
            // catch can use it.
            var exMessage = $"Failed to save container with the name '{container.Name}' for entity type {entityType}' with UDI '{container.GetUdi()}'.";
            try
            {
                Umbraco.Core.Attempt<Umbraco.Core.Services.OperationStatus> result;

                switch (entityType)
                {
                    case Constants.UdiEntityType.DocumentTypeContainer:
                        result = _contentTypeService.SaveContentTypeContainer(container);
                        break;
                    case Constants.UdiEntityType.MediaTypeContainer:
                        result = _contentTypeService.SaveMediaTypeContainer(container);
                        break;
                    case Constants.UdiEntityType.DataTypeContainer:
                        result = _dataTypeService.SaveContainer(container);
                        break;
                    default:
                        throw new NotSupportedException($"Unexpected entity type '{entityType}' when trying to save a container.");
                }

                // A failed attempt becomes a plain Exception, keeping the service's exception as
                // the inner one when it has one. It is not an InvalidOperationException, so the
                // catch below lets it pass unwrapped.
                if (!result.Success)
                    throw result.Exception == null
                        ? new Exception(exMessage)
                        : new Exception(exMessage, result.Exception);
            }
            catch (InvalidOperationException ex)
            {

                // Only InvalidOperationException from the save calls is turned into an
                // EnvironmentException; the NotSupportedException from the default branch escapes
                // as it is.
                throw new EnvironmentException(exMessage, ex);
            }
        }
    }
}
