// Stand-in for the host CMS: the connectors of property values, grid cells and data type configurations.
using System.Collections.Generic;
using Umbraco.Core.Models;
using Umbraco.Core.Models.GridValue;

namespace Umbraco.Core.Deploy
{
    /// <summary>
    /// Converts the values of properties of some editors to artifact values and back.
    /// </summary>
    public interface IValueConnector
    {
        /// <summary>
        /// Gets the aliases of the property editors whose values the connector converts.
        /// </summary>
        IEnumerable<string> PropertyEditorAliases { get; }

        string ToArtifact(object value, PropertyType propertyType, ICollection<ArtifactDependency> dependencies);

        object FromArtifact(string value, PropertyType propertyType, object currentValue);
    }

    /// <summary>
    /// Converts the values of grid cells to artifact values and back.
    /// </summary>
    public interface IGridCellValueConnector
    {
        /// <summary>
        /// Gets a value indicating whether the connector converts the cells of a grid editor view.
        /// </summary>
        bool IsConnector(string view);

        string GetValue(GridControl gridControl, ICollection<ArtifactDependency> dependencies);

        void SetValue(GridControl gridControl);
    }

    /// <summary>
    /// Converts the configuration of data types to artifact configurations and back.
    /// </summary>
    public interface IDataTypeConfigurationConnector
    {
        IEnumerable<string> PropertyEditorAliases { get; }

        string ToArtifact(IDataType dataType, ICollection<ArtifactDependency> dependencies);

        object FromArtifact(IDataType dataType, string configuration);
    }
}
