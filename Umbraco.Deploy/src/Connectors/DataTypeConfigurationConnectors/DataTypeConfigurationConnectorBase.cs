using System;
using System.Collections.Generic;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.PropertyEditors;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors
{
    /// <summary>
    /// Provides a base class for data type configuration connectors.
    /// </summary>
    public abstract class DataTypeConfigurationConnectorBase : IDataTypeConfigurationConnector
    {
        #region Properties

        /// <summary>
        /// Gets the property editor aliases supported by the value connector.
        /// </summary>
        /// <returns>
        /// The property editor aliases supported by the value connector.
        /// </returns>
        /// <remarks>If the connector should not be used for value conversion, returns an empty enumerable.</remarks>
        public abstract IEnumerable<string> PropertyEditorAliases { get;}

        #endregion

        #region Convert from Umbraco

        /// <summary>
        /// Gets the artifact configuration.
        /// </summary>
        /// <param name="dataType">The data type.</param>
        /// <param name="dependencies">Dependencies can be added in the collection.</param>
        /// <returns>The configuration for the artifact.</returns>
        /// <remarks>The artifact configuration is the Umbraco-independent data type configuration.</remarks>
        [Obsolete("Inherit from DataTypeConfigurationConnectorBase2 and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public virtual string ToArtifact(IDataType dataType, ICollection<ArtifactDependency> dependencies)
        {
            // The configuration is written in its database form, with no references rewritten.
            return ConfigurationEditor.ToDatabase(dataType.Configuration);
        }

        #endregion

        #region Convert to Umbraco

        /// <summary>
        /// Gets the Umbraco configuration.
        /// </summary>
        /// <param name="dataType">The data type.</param>
        /// <param name="configuration">The artifact configuration.</param>
        /// <returns>The Umbraco configuration.</returns>
        /// <remarks>The artifact configuration is the Umbraco-independent data type configuration.</remarks>
        [Obsolete("Inherit from DataTypeConfigurationConnectorBase2 and override the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public virtual object FromArtifact(IDataType dataType, string configuration)
        {
            // The data type's own editor parses the stored configuration back into its object
            // form.
            return dataType.Editor.GetConfigurationEditor().FromDatabase(configuration);
        }

        #endregion
    }
}
