using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Adds backward compatibility extensions to value connectors.
    /// </summary>
    public static class ValueConnectorExtensions
    {
        /// <summary>
        /// Gets a string representation of the value, for the artifact.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="value">The value.</param>
        /// <param name="propertyType">The property type.</param>
        /// <param name="dependencies">Artifact dependencies.</param>
        /// <param name="contextCache"></param>
        /// <returns>A string representation of the value.</returns>
        /// <remarks>
        /// <para>The string may contain Udis and need to be mapped.</para>
        /// <para>Calls ToArtifact with a context cache when the connector is IValueConnector2.</para>
        /// </remarks>
        public static string ToArtifact(this IValueConnector connector, object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // Connectors that only implement IValueConnector get the three-argument ToArtifact,
            // and the context cache is not used.
            if (!(connector is IValueConnector2 connector2))
                return connector.ToArtifact(value, propertyType, dependencies);

            // Dependencies that the newer connector adds go into the same collection the caller
            // passed in.
            return connector2.ToArtifact(value, propertyType, dependencies, contextCache);
        }

        /// <summary>
        /// Gets a value from the artifact.
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="value">The string value from the artifact.</param>
        /// <param name="propertyType">The property type.</param>
        /// <param name="currentValue">The current value.</param>
        /// <param name="contextCache"></param>
        /// <returns></returns>
        /// <remarks>
        /// <para>The string value may contain Udis and need to be mapped.</para>
        /// <para>Calls FromArtifact with a context cache when the connector is IValueConnector2.</para>
        /// </remarks>
        public static object FromArtifact(this IValueConnector connector, string value, PropertyType propertyType, object currentValue, IContextCache contextCache)
        {
            // This uses the same type test as ToArtifact, so one connector serializes and
            // deserializes through the same interface generation.
            if (!(connector is IValueConnector2 connector2))
                return connector.FromArtifact(value, propertyType, currentValue);

            // The result comes back as object. Its actual type depends on the connector, for
            // example a GuidUdi from the content picker.
            return connector2.FromArtifact(value, propertyType, currentValue, contextCache);
        }
    }
}
