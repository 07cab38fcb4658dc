using System.Collections.Generic;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.Wrappers
{
    /// <summary>
    /// Represents a value and it's corresponding segments
    /// </summary>
    public class PropertyValueWithSegments
    {
        public string Value;
        /// <summary>
        /// Pairs of segment key and the value held for that segment.
        /// </summary>
        public List<(string Key, string Value)> Segments;
    }
}
