using System;
using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Represents a Umbraco.Deploy v2 value connector.
    /// </summary>
    /// <remarks>
    /// <para>This interface can be implemented to support dependency injection, but should not be used for other purposes.</para>
    /// </remarks>
    public interface IValueConnector2 : Umbraco.Core.Deploy.IValueConnector
    {
        /// <summary>
        /// Converts a value to an artifact value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="propertyType">The property type.</param>
        /// <param name="dependencies">A dependencies collector.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The local artifact value.</returns>
        /// <exception cref="ArgumentNullException">Some values are null.</exception>
        /// <remarks>
        /// <para>When <paramref name="value"/> can contain UDIs, the connector is responsible for replacing them with their
        /// corresponding Deploy UDIs. Default is to require the entities to exist locally. However, if they
        /// exist, but not locally (e.g. <c>&lt;int /&gt;</c>), the entities should be created with an invalid
        /// id (e.g. <c>&lt;int id="-1" /&gt;</c>), otherwise the remote could mistakenly assume that the local
        /// ids are valid on the remote server.</para>
        /// <para>When detecting a local path to a media file, the connector should get or create the local
        /// media file, add it as a dependency with enough metadata, and replace the path in the value
        /// with the Deploy UDI of the media file.</para>
        /// </remarks>
        string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache);

        /// <summary>
        /// Converts an artifact value to a local value.
        /// </summary>
        /// <param name="value">The artifact value.</param>
        /// <param name="propertyType">The type of the local property.</param>
        /// <param name="currentValue">The current local value.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The local value.</returns>
        /// <exception cref="ArgumentNullException">Some values are null.</exception>
        /// <remarks>
        /// <para>When <paramref name="value"/> can contain UDIs, the connector is responsible for replacing them with their
        /// corresponding local UDIs. UDIs may not match local content, unless the connector is able to get or create the corresponding
        /// local content.</para>
        /// <para>When detecting a Deploy UDI for a media file, the connector should replace it with the path
        /// to the local related media file.</para>
        /// </remarks>
        object FromArtifact(string value, PropertyType propertyType, object currentValue, IContextCache contextCache);
    }
}
