using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.PreValueConnectors
{
    /// <summary>
    /// Maps the "startNode" JSON pre-value between local numeric or GUID ids and portable document
    /// or media UDIs.
    /// </summary>
    public class MultiNodeTreePickerPreValueConnector : IPreValueConnector
    {
        private readonly IEntityService _entityService;

        public class StartNodeLocal
        {
            public string type { get; set; }

            /// <summary>
            /// When id is null it is left out of the local JSON instead of written as null.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string id { get; set; }
        }

        public class StartNodeDeploy
        {
            public string type { get; set; }

            public string id { get; set; }
        }

        public MultiNodeTreePickerPreValueConnector(IEntityService entityService)
        {
            _entityService = entityService;
        }

        public virtual IEnumerable<string> PropertyEditorAliases => new[] { Constants.PropertyEditors.MultiNodeTreePickerAlias };

        public virtual IDictionary<string, string> ConvertToDeploy(IDictionary<string, string> preValues, ICollection<ArtifactDependency> dependencies)
        {
            // value is JSON
            if (!preValues.TryGetValue("startNode", out var value))
                return preValues;

            var startNode = JsonConvert.DeserializeObject<StartNodeLocal>(value);
            // Nothing to map without an id, or when the JSON deserializes to null.
            if (startNode?.id == null)
                return preValues;

            // legacy: some values may be non-udi {type:'content',id:1234,udi:null}
            // can only support content|media were the type != udi

            // ignore anything that is neither content nor media
            if (startNode.type != "content" && startNode.type != "media")
                return preValues;

            var udiType = startNode.type == "content" ? UmbracoObjectTypes.Document : UmbracoObjectTypes.Media;

            Guid id;

            // if value is an int, convert it to a guid
            if (int.TryParse(startNode.id, out var nid))
            {
                var idAttempt = _entityService.GetKeyForId(nid, udiType);
                // An id held by a reservation has no entity yet, so its key is looked up among
                // reservations.
                if (idAttempt.Success == false) idAttempt = _entityService.GetKeyForId(nid, UmbracoObjectTypes.IdReservation); // required when creating new content
                if (idAttempt.Success == false)
                    return preValues;
                id = idAttempt.Result;
            }
            else if (Guid.TryParse(startNode.id, out Guid guid))
            {
                id = guid;
            }
            else
            {
                // don't know how to translate
                return preValues;
            }

            // An empty GUID gives no usable UDI, so the value is left unchanged.
            if (id == Guid.Empty)
                return preValues;

            // deal wih cases where id is a guid
            var udi = new GuidUdi(Constants.UdiEntityType.FromUmbracoObjectType(udiType), id);

            var val = new StartNodeDeploy { type = startNode.type, id = udi.ToString() };
            // The start node becomes {type, id} with id as a UDI string; the type is kept so the
            // target knows whether to look up a document or media item.
            preValues["startNode"] = JObject.FromObject(val).ToString(Formatting.Indented);
            return preValues;
        }

        public virtual IDictionary<string, string> ConvertToLocalEnvironment(IDictionary<string, string> preValues)
        {
            // value is JSON
            if (!preValues.TryGetValue("startNode", out var value))
                return preValues;

            var startNode = JsonConvert.DeserializeObject<StartNodeDeploy>(value);

            // parse the value, deal with bad udis etc.
            if (!GuidUdi.TryParse(startNode?.id, out var udi) || udi.Guid == Guid.Empty)
                return preValues;

            // legacy: some values may be non-udi {type:'content',id:1234,udi:null}
            // can only support content|media were the type != udi

            // ignore anything that is neither content nor media
            if (startNode.type != "content" && startNode.type != "media")
                return preValues;

            var val = new StartNodeLocal { type = startNode.type };
            var udiType = startNode.type == "content" ? UmbracoObjectTypes.Document : UmbracoObjectTypes.Media;

            var idAttempt = _entityService.GetIdForKey(udi.Guid, udiType);

            // use the key if the item exists, else reserve the key to create the item later
            val.id = idAttempt ? idAttempt.Result.ToString(): _entityService.ReserveId(udi.Guid).ToString();
            preValues["startNode"] = JObject.FromObject(val).ToString(Formatting.Indented);
            return preValues;
        }
    }
}
