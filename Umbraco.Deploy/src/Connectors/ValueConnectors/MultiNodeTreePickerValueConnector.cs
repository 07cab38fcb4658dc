/*
 * Filters multi node tree picker values down to Udis of documents or media that exist, both when
 * an artifact is built and when one is restored. Each comma-separated entry goes through
 * TryParseAndValidateUdi, which checks the Udi's entity type and asks the context cache, backed by
 * the entity service, whether the entity exists. ToArtifact also records each kept Udi as a
 * dependency that must exist on the target.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    public class MultiNodeTreePickerValueConnector : ValueConnectorBase
    {
        private readonly IEntityService _entityService;

        public MultiNodeTreePickerValueConnector(IEntityService entityService)
        {
            _entityService = entityService;
        }

        [Obsolete("Please use the constructor without IDataTypeService. This constructor will be removed in a future version.")]
        public MultiNodeTreePickerValueConnector(IEntityService entityService, IDataTypeService dataTypeService)
            : this(entityService)
        {
        }

        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { Constants.PropertyEditors.Aliases.MultiNodeTreePicker };

        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            var stringValue = value as string;
            if (stringValue != null)
            {
                var validUdis = new List<GuidUdi>();

                // Entries that don't parse, point to another entity type or don't exist are
                // dropped silently, and the rest of the value is still kept.
                foreach (var id in stringValue.Split(','))
                {
                    GuidUdi udi;
                    if (TryParseAndValidateUdi(id, out udi, contextCache))
                    {
                        dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));
                        validUdis.Add(udi);
                    }
                }

                // If no entry survives, the result is null and not an empty string. Otherwise the
                // kept Udis are joined with commas in their original order.
                if (validUdis.Count > 0)
                {
                    return string.Join(",", validUdis);
                }
            }
            return null;
        }

        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
        {
            // The same check runs again on the target, so references to items that aren't present
            // there are removed from the restored value.
            if (!string.IsNullOrEmpty(value))
            {
                var validUdis = new List<GuidUdi>();
                foreach (var nodeId in value.Split(','))
                {
                    GuidUdi udi;
                    if (TryParseAndValidateUdi(nodeId, out udi, contextCache))
                    {
                        validUdis.Add(udi);
                    }
                }
                if (validUdis.Count > 0)
                {
                    return string.Join(",", validUdis);
                }
            }

            return null;
        }

        private bool TryParseAndValidateUdi(string value, out GuidUdi udi, IContextCache contextCache)
        {
            if (GuidUdi.TryParse(value, out udi))
            {
                if (udi.EntityType == Constants.UdiEntityType.Document
                    || udi.EntityType == Constants.UdiEntityType.Media)
                {
                    if (contextCache.EntityExists(_entityService, udi.Guid))
                    {
                        return true;
                    }
                }
            }

            // The out value is reset here, so a Udi that parsed but was rejected is never handed
            // back to the caller.
            udi = null;
            return false;
        }
    }
}
