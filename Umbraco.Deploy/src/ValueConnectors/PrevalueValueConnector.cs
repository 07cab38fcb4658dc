/*
 * Converts prevalue-based property values between the local stored form and a portable form. In
 * the local form the value holds numeric prevalue ids, either as a JSON array or separated by
 * commas. In the portable form it lists the matching prevalue texts, each one followed by ";;".
 * GetValue maps ids to texts and records a dependency on the property's data type. SetValue maps
 * texts back to the ids of the target data type's prevalues. Both methods read the prevalue
 * collection through the data type service, using the property type's data type definition id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Services;

namespace Umbraco.Deploy.ValueConnectors
{
    public class PrevalueValueConnector : IValueConnector
    {
        private readonly IDataTypeService _dataTypeService;
        private readonly ILogger _logger;

        /// <summary>
        /// Every exported text is followed by this marker, so even a single value "Red" becomes
        /// "Red;;", which is how SetValue recognises a portable value.
        /// </summary>
        private const string DeployDelimiter = ";;";
        private const string CoreDelimiter = ",";

        public PrevalueValueConnector(IDataTypeService dataTypeService, ILogger logger)
        {
            _dataTypeService = dataTypeService;
            _logger = logger;
        }

        public virtual IEnumerable<string> PropertyEditorAliases => new[]
        {
            "Umbraco.DropDown",
            "Umbraco.DropdownlistPublishingKeys",
            "Umbraco.DropDownMultiple",
            "Umbraco.DropdownlistMultiplePublishKeys",
            "Umbraco.DropDown.Flexible",
            "Umbraco.RadioButtonList",
            "Umbraco.CheckBoxList"
        };

        public virtual string GetValue(Property property, ICollection<ArtifactDependency> dependencies)
        {
            // PropertyValue will be a string or an int
            var temp = property.Value as string;

            // A single stored id such as 5 is turned into "5" so it goes down the same parsing
            // path as a string.
            if (temp == null && property.Value is int)
            {
                temp = property.Value.ToString();
            }

            if (string.IsNullOrWhiteSpace(temp)) return null;

            string[] values;

            // A JSON value such as ["3","7"] and a plain value "3,7" both yield ["3","7"];
            // RemoveEmptyEntries makes "3,,7" give two entries and "," give none.
            if (temp.DetectIsJson())
            {
                values = JsonConvert.DeserializeObject<string[]>(temp);
            }
            else
            {
                // split the delimiter separated string
                values = temp.Split(new[] { CoreDelimiter }, StringSplitOptions.RemoveEmptyEntries);
            }

            if (values.Length == 0) return null;

            var deployValue = string.Empty;
            // The dictionary's keys are not used; each prevalue is found by scanning its values
            // for a matching Id.
            var prevalues = _dataTypeService.GetPreValuesCollectionByDataTypeId(property.PropertyType.DataTypeDefinitionId).PreValuesAsDictionary;

            // loop through the values
            foreach (var val in values)
            {
                int prevalueId;

                // Entries that are not integers, and ids with no matching prevalue on this data
                // type, are dropped without a warning.
                if (int.TryParse(val, out prevalueId))
                {
                    // prevalue from current DataType
                    var preValue = prevalues.Values.FirstOrDefault(x => x.Id == prevalueId);

                    // did we find the prevalue?
                    if (preValue != null)
                    {
                        // With ids 3 and 7 mapping to "Red" and "Blue", the result is
                        // "Red;;Blue;;", and the trailing marker is kept.
                        deployValue += preValue.Value + DeployDelimiter;
                    }
                }
            }

            // add into dependencies
            var dataTypeDefinition = _dataTypeService.GetDataTypeDefinitionById(property.PropertyType.DataTypeDefinitionId);

            if (dataTypeDefinition != null)
            {
                dependencies.Add(new ArtifactDependency(dataTypeDefinition.GetUdi(), false, ArtifactDependencyMode.Exist));
            }
            else
            {
                _logger.Warn(typeof(PrevalueValueConnector), $"Could not find a DataType with ID: {property.PropertyType.DataTypeDefinitionId}.");
            }

            // When no id matched, this returns an empty string rather than null, but the
            // dependency is still recorded.
            return deployValue;
        }

        public virtual void SetValue(IContentBase content, string alias, string value)
        {
            // An empty or whitespace value is stored as it is, and values without ";;" are also
            // stored unchanged further down.
            if (string.IsNullOrWhiteSpace(value))
            {
                content.SetValue(alias, value);
                return;
            }

            // detect if it's a delimited value by looking for the string ";;"
            if (value.IndexOf(DeployDelimiter, StringComparison.Ordinal) != -1)
            {
                // "Red;;Blue;;" splits into ["Red","Blue"], and each text is matched by exact
                // ordinal equality against the target's prevalue texts; unmatched texts are
                // dropped.
                var values = value.Split(new[] { DeployDelimiter }, StringSplitOptions.RemoveEmptyEntries);
                var umbValue = string.Empty;
                var prevalues = _dataTypeService.GetPreValuesCollectionByDataTypeId(content.Properties[alias].PropertyType.DataTypeDefinitionId).PreValuesAsDictionary;

                // loop through the values
                foreach (var val in values)
                {
                    var preValue = prevalues.Values.FirstOrDefault(x => x.Value == val);

                    if (preValue != null)
                    {
                        // This builds "3,7,", which the trim below turns into "3,7".
                        umbValue += preValue.Id + CoreDelimiter;
                    }
                }

                // trim off the trailing "," and set value
                value = umbValue.TrimEnd(CoreDelimiter);

                // Gotcha fix for when using Grid
                // If we are creating an entirely new grid we need the value to be json array of values
                if (content.Name == "mockContentGrid")
                {
                    // The property we're setting is new
                    if (content.Properties[alias].HasIdentity == false || content.Properties[alias].Id == 0)
                    {
                        // The JSON array is rebuilt from the same matched ids, giving an indented
                        // ["3","7"] in place of "3,7".
                        value = JsonConvert.SerializeObject(umbValue.Split(new[] { CoreDelimiter }, StringSplitOptions.RemoveEmptyEntries).ToArray(), Formatting.Indented);
                    }
                }
            }

            content.SetValue(alias, value);
        }
    }
}
