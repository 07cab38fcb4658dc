/*
 * Maps values of the MediaPicker3 editor to deploy artifacts and back without changing the text.
 * On the way out, each referenced media item is recorded as a dependency that must exist on the
 * target. On the way in, the artifact string is returned unchanged.
 */
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    /// <summary>
    /// Handles mediapicker
    /// </summary>
    public class MediaPicker3ValueConnector : MediaPickerValueConnectorBase2
    {
        /// <inheritdoc />
        public sealed override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            if (!(value is string valueString))
                return null; // Is not a string, no conversion from UDI to Artifact Udi is possible


            // Only text that looks like JSON and parses into an array of media-with-crops entries
            // takes this branch. Anything else, including JSON that fails to parse into that
            // array, falls through to the comma-separated handling below.
            if (valueString.DetectIsJson() && valueString.TryParseJson(out UmbracoCmsCompatibility.MediaWithCropsDto[] jsonValue))
            {
                foreach (var cropData in jsonValue)
                {
                    // The media key of each entry becomes a media Udi, so the dependency names the
                    // media item and not its crop data.
                    var udi = new GuidUdi(Constants.UdiEntityType.Media, cropData.MediaKey);
                    dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));
                }

                return valueString;
            }

            // Parse as CSV
            return ToArtifactWithCsvDataFormat(valueString, dependencies);
        }

        /// <inheritdoc />
        public sealed override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
            => value;

        /// <inheritdoc />
        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { Constants.PropertyEditors.Aliases.MediaPicker3 };
    }
}
