using System;
using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors
{
    /// <summary>
    /// Represents a Umbraco.Deploy v2 data type configuration connector.
    /// </summary>
    /// <remarks>
    /// <para>This interface can be implemented to support dependency injection, but should not be used for other purposes.</para>
    /// </remarks>
    public interface IDataTypeConfigurationConnector2 : Umbraco.Core.Deploy.IDataTypeConfigurationConnector
    {
        /// <summary>
        /// Converts a data type to an artifact configuration.
        /// </summary>
        /// <param name="dataType">The data type.</param>
        /// <param name="dependencies">A dependencies collector.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The artifact configuration.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="dataType"/> is <c>null</c>.</exception>
        /// <remarks>
        /// <para>Converts the local data type configuration to an artifact value. The configuration can contain
        /// local Udis that need to be replaced with their corresponding Deploy Udis.</para>
        /// </remarks>
        string ToArtifact(IDataType dataType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache);


        /// <summary>
        /// Converts an artifact configuration of a local data type.
        /// </summary>
        /// <param name="dataType">The local data type. When <c>null</c> the convertor has to guess.</param>
        /// <param name="configuration">The artifact configuration.</param>
        /// <param name="contextCache">The context cache.</param>
        /// <returns>The local data type configuration.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="configuration"/> is <c>null</c>.</exception>
        /// <remarks>
        /// <para>Converts the artifact configuration to a valid data type configuration. The configuration can
        /// contain Deploy Udis that need to be replaced with their corresponding local Udis.</para>
        /// </remarks>
        object FromArtifact(IDataType dataType, string configuration, IContextCache contextCache);
    }
}
