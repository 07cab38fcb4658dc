/*
 * Translates the content picker's "startNodeId" pre-value between a local integer node id and a
 * portable document UDI. ConvertToDeploy looks up the node's key through the entity service,
 * rewrites the value as that UDI and records an existence dependency on the document.
 * ConvertToLocalEnvironment maps the UDI's GUID back to a local id, reserving one when no document
 * has that key yet. Both edit the passed dictionary in place and return that same instance.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.PreValueConnectors
{
    public class ContentPickerPreValueConnector : IPreValueConnector
    {
        private readonly IEntityService _entityService;

        public ContentPickerPreValueConnector(IEntityService entityService)
        {
            _entityService = entityService;
        }

        public virtual IEnumerable<string> PropertyEditorAliases => new[] { "Umbraco.ContentPickerAlias" };

        public virtual IDictionary<string, string> ConvertToDeploy(IDictionary<string, string> preValues, ICollection<ArtifactDependency> dependencies)
        {
            // ignore "doc type not allowed at root" pseudo-pre-value
            if (!preValues.TryGetValue("startNodeId", out var value) || value == "-1")
                return preValues;

            // Non-numeric values and 0 are left untouched, so only a real node id is converted.
            if (!int.TryParse(value, out var nodeId)) return preValues;
            if (nodeId == 0) return preValues;

            // convert this id into a UDI
            var idAttempt = _entityService.GetKeyForId(nodeId, UmbracoObjectTypes.Document);
            // The id may be a reservation made by ConvertToLocalEnvironment rather than an
            // existing document, so the key is looked up among reservations as a fallback.
            if (idAttempt.Success == false) idAttempt = _entityService.GetKeyForId(nodeId, UmbracoObjectTypes.IdReservation); // required when creating new content
            if (idAttempt.Success == false)
                return preValues;

            var udi = new GuidUdi(Constants.UdiEntityType.Document, idAttempt.Result);

            // add dependency
            dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));

            // change the ID value
            preValues["startNodeId"] = udi.ToString();

            return preValues;
        }

        public virtual IDictionary<string, string> ConvertToLocalEnvironment(IDictionary<string, string> preValues)
        {
            if (!preValues.TryGetValue("startNodeId", out var value) || value == "-1")
                return preValues;

            // An unparsable UDI or one with an empty GUID clears the value instead of keeping a
            // string the local side cannot use.
            if (!GuidUdi.TryParse(value, out var udi) || udi.Guid == Guid.Empty)
            {
                preValues["startNodeId"] = string.Empty;
                return preValues;
            }

            var idAttempt = _entityService.GetIdForKey(udi.Guid, UmbracoObjectTypes.Document);

            // use the key if the item exists, else reserve the key to create the item later
            preValues["startNodeId"] = idAttempt
                ? idAttempt.Result.ToString()
                : _entityService.ReserveId(udi.Guid).ToString();
            return preValues;
        }
    }
}
