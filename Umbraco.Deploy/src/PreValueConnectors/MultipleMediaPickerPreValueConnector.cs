/*
 * Translates the multiple media picker's "startNodeId" pre-value between a local integer media id
 * and a portable media UDI, mirroring the content picker connector but with media object types.
 * ConvertToDeploy resolves the id to a key, rewrites the value as the UDI string and adds an
 * existence dependency. ConvertToLocalEnvironment turns the UDI's GUID back into a local media id,
 * or reserves one for media not yet created. The dictionary is edited in place and returned.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.PreValueConnectors
{
    public class MultipleMediaPickerPreValueConnector : IPreValueConnector
    {
        private readonly IEntityService _entityService;

        public MultipleMediaPickerPreValueConnector(IEntityService entityService)
        {
            _entityService = entityService;
        }

        public virtual IEnumerable<string> PropertyEditorAliases => new[] { Constants.PropertyEditors.MultipleMediaPickerAlias };

        public virtual IDictionary<string, string> ConvertToDeploy(IDictionary<string, string> preValues, ICollection<ArtifactDependency> dependencies)
        {
            // Unlike the content picker, "-1" is not special-cased here, so it goes through the
            // key lookup like any other id.
            if (!preValues.TryGetValue("startNodeId", out var value))
                return preValues;

            if (!int.TryParse(value, out var nodeId)) return preValues;
            if (nodeId == 0) return preValues;

            // convert this id into a UDI
            var idAttempt = _entityService.GetKeyForId(nodeId, UmbracoObjectTypes.Media);
            // Falls back to id reservations, so an id reserved by an earlier
            // ConvertToLocalEnvironment still maps to its GUID.
            if (idAttempt.Success == false) idAttempt = _entityService.GetKeyForId(nodeId, UmbracoObjectTypes.IdReservation); // required when creating new content
            if (idAttempt.Success == false)
                return preValues;

            var udi = new GuidUdi(Constants.UdiEntityType.Media, idAttempt.Result);
            dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));

            // change the ID value
            preValues["startNodeId"] = udi.ToString();

            return preValues;
        }

        public virtual IDictionary<string, string> ConvertToLocalEnvironment(IDictionary<string, string> preValues)
        {
            if (!preValues.TryGetValue("startNodeId", out var value))
                return preValues;

            if (!GuidUdi.TryParse(value, out var udi) || udi.Guid == Guid.Empty)
            {
                preValues["startNodeId"] = string.Empty;
                return preValues;
            }

            var idAttempt = _entityService.GetIdForKey(udi.Guid, UmbracoObjectTypes.Media);

            // use the key if the item exists, else reserve the key to create the item later
            preValues["startNodeId"] = idAttempt
                ? idAttempt.Result.ToString()
                : _entityService.ReserveId(udi.Guid).ToString();
            return preValues;
        }
    }
}
