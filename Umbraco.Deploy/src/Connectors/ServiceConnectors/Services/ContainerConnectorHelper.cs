/*
 * Routes container operations (lookup by int or Guid id, listing all, listing children, saving) to
 * the data type, document type or media type service, chosen by a container entity type string.
 * Each method that takes that string switches on the three container constants and throws
 * NotSupportedException for any other value. Child container lookups first ask the entity service
 * for the ids of a node's children, then hand those ids to the chosen service. Saving turns an
 * unsuccessful attempt into an exception and wraps an InvalidOperationException in
 * EnvironmentException. The injected services are the only state the helper holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.Services
{
    public class ContainerConnectorHelper : IContainerConnectorHelper
    {
        private readonly IDataTypeService _dataTypeService;
        private readonly IContentTypeService _contentTypeService;
        private readonly IEntityService _entityService;
        private readonly IMediaTypeService _mediaTypeService;

        public ContainerConnectorHelper(IDataTypeService dataTypeService, IContentTypeService contentTypeService, IEntityService entityService, IMediaTypeService mediaTypeService)
        {
            _dataTypeService = dataTypeService;
            _contentTypeService = contentTypeService;
            _entityService = entityService;
            _mediaTypeService = mediaTypeService;
        }

        /// <summary>
        /// Gets a deploy artifact container.
        /// </summary>
        /// <param name="containerEntityType">The container type, one of Umbraco.Core.Constants.UdiEntityType.XxxContainer.</param>
        /// <param name="id">The container's identifier ID.</param>
        /// <returns>The container.</returns>
        public EntityContainer GetContainer(string containerEntityType, int id)
        {
            switch (containerEntityType)
            {
                case Constants.UdiEntityType.DataTypeContainer:
                    return _dataTypeService.GetContainer(id);
                case Constants.UdiEntityType.DocumentTypeContainer:
                    return _contentTypeService.GetContainer(id);
                case Constants.UdiEntityType.MediaTypeContainer:
                    return _mediaTypeService.GetContainer(id);
                default:
                    throw new NotSupportedException("Unexpected entity type " + containerEntityType + ".");
            }
        }

        /// <summary>
        /// Gets a deploy artifact container.
        /// </summary>
        /// <param name="containerEntityType">The container type, one of Umbraco.Core.Constants.UdiEntityType.XxxContainer.</param>
        /// <param name="id">The container's identifier Guid.</param>
        /// <returns>The container</returns>
        public EntityContainer GetContainer(string containerEntityType, Guid id)
        {
            switch (containerEntityType)
            {
                case Constants.UdiEntityType.DataTypeContainer:
                    return _dataTypeService.GetContainer(id);
                case Constants.UdiEntityType.DocumentTypeContainer:
                    return _contentTypeService.GetContainer(id);
                case Constants.UdiEntityType.MediaTypeContainer:
                    return _mediaTypeService.GetContainer(id);
                default:
                    throw new NotSupportedException("Unexpected entity type " + containerEntityType + ".");
            }
        }

        public IEnumerable<EntityContainer> GetAllContainers(string containerEntityType)
        {
            switch (containerEntityType)
            {
                case Constants.UdiEntityType.DataTypeContainer:
                    return _dataTypeService.GetContainers();
                case Constants.UdiEntityType.DocumentTypeContainer:
                    return _contentTypeService.GetContainers();
                case Constants.UdiEntityType.MediaTypeContainer:
                    return _mediaTypeService.GetContainers();
                default:
                    throw new NotSupportedException("Unexpected entity type " + containerEntityType + ".");
            }
        }

        /// <summary>
        /// The container type is checked only after the entity service call, so an unsupported type
        /// still costs one child query before NotSupportedException is thrown.
        /// </summary>
        public IEnumerable<EntityContainer> GetChildrenContainers(string containerEntityType, int id)
        {
            // Children are collected as ids first so that each service receives one id array;
            // children of any kind are included, and the chosen service's GetContainers decides
            // which of them come back as containers.
            var ids = _entityService.GetChildren(id).Select(x => x.Id).ToArray();
            switch (containerEntityType)
            {
                case Constants.UdiEntityType.DataTypeContainer:
                    return _dataTypeService.GetContainers(ids);
                case Constants.UdiEntityType.DocumentTypeContainer:
                    return _contentTypeService.GetContainers(ids);
                case Constants.UdiEntityType.MediaTypeContainer:
                    return _mediaTypeService.GetContainers(ids);
                default:
                    throw new NotSupportedException("Unexpected entity type " + containerEntityType + ".");
            }
        }

        public IEnumerable<IDataType> GetChildrenDataTypes(int id)
        {
            // Unlike the document and media type variants, this one loads every data type and
            // filters in memory by ParentId, so its cost grows with the total number of data types
            // rather than the number of children.
            return _dataTypeService.GetAll().Where(x => x.ParentId == id);
        }

        public IEnumerable<IContentType> GetChildrenDocumentTypes(int id)
        {
            return _contentTypeService.GetChildren(id);
        }

        public IEnumerable<IMediaType> GetChildrenMediaTypes(int id)
        {
            return _mediaTypeService.GetChildren(id);
        }

        public void SaveContainer(string entityType, EntityContainer container)
        {
            // The message is built before the try block so that the failed-result path and the
            // wrapped InvalidOperationException carry the same text; a null container fails here,
            // outside the try.
            var message = string.Format("Failed to save container with the name '{0}' for entity type {1}' with UDI '{2}'.", container.Name, entityType, container.GetUdi());
            try
            {
                Attempt<OperationResult> result;
                switch (entityType)
                {
                    case Constants.UdiEntityType.DataTypeContainer:
                        result = _dataTypeService.SaveContainer(container);
                        break;
                    case Constants.UdiEntityType.DocumentTypeContainer:
                        result = _contentTypeService.SaveContainer(container);
                        break;
                    case Constants.UdiEntityType.MediaTypeContainer:
                        result = _mediaTypeService.SaveContainer(container);
                        break;
                    default:
                        throw new NotSupportedException(
                            $"Unexpected entity type '{entityType}' when trying to save a container.");
                }

                // The service reports failure through the attempt rather than by throwing, so
                // without this check a failed save would pass silently; result.Exception may be
                // null, leaving the new exception with no inner exception.
                if (!result.Success)
                    throw new Exception(message, result.Exception);

            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is wrapped here; the NotSupportedException for an
                // unknown type and the plain Exception for a failed result both propagate
                // unchanged.
                throw new EnvironmentException(message, ex);
            }
        }
    }
}
