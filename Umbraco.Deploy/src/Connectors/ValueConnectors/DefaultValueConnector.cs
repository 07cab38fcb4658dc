using System;
using System.Collections.Generic;
using System.Globalization;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.ValueConnectors
{
    /// <summary>
    /// Converts property values that hold no references to other items: the value travels as its
    /// invariant text, and comes back as that text, with no dependency. Registered under "*", it
    /// serves every editor alias that has no connector of its own.
    /// </summary>
    public class DefaultValueConnector : ValueConnectorBase
    {
        /// <inheritdoc />
        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { "*" };

        /// <summary>
        /// Gets the artifact value of a property value.
        /// </summary>
        /// <returns>The value as invariant text, or null for a null value.</returns>
        public override string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            switch (value)
            {
                case null:
                    return null;
                case string s:
                    return s;
                case DateTime dateTime:
                    return dateTime.ToString("o", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// Gets the property value of an artifact value; the current value is replaced.
        /// </summary>
        public override object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
        {
            return value;
        }
    }
}
