using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    /// <summary>
    /// Defines the base class for picker value connectors.
    /// </summary>
    /// <remarks>
    /// <para>Handles the legacy converter, which was string/csv of document guid.</para>
    /// </remarks>
    public abstract class MediaPickerValueConnectorBase
    {

        /// <summary>
        /// Handles the csv format of media Udi.
        /// </summary>
        protected string ToArtifactWithCsvDataFormat(object value, ICollection<ArtifactDependency> dependencies)
        {
            if (!(value is string stringValue))
                return null; // Is not a string, no conversion from UDI to Artifact Udi is possible

            // Remove empty strings from the list of Artifact Udi
            foreach (string nodeId in stringValue.Split(new [] {','}, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries that are not valid UDIs are skipped without error and add no dependency.
                if (GuidUdi.TryParse(nodeId, out GuidUdi udi))
                {
                    dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));
                }
            }

            // The original string is returned unchanged, including empty or unparseable entries;
            // only the dependency list is affected.
            return stringValue;
        }
    }
}
