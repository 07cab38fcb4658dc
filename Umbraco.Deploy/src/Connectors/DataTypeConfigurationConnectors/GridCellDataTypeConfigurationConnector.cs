/*
 * For grid data types, finds the rich text editor settings embedded in the grid configuration and
 * adds an Exist dependency for each stylesheet they name. The base class then serializes the
 * configuration. Stylesheets are looked up by name through the file service injected at
 * construction.
 */
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;
using Umbraco.Web.PropertyEditors;

namespace Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors
{
    /// <summary>
    /// Provides a Grid data type configuration connector.
    /// </summary>
    public class GridCellDataTypeConfigurationConnector : DataTypeConfigurationConnectorBase2
    {
        private readonly IFileService _fileService;
        
        public GridCellDataTypeConfigurationConnector(IFileService fileService)
        {
            _fileService = fileService;
        }
        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { "Umbraco.Grid" };

        public override string ToArtifact(IDataType dataType, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            var gridConfiguration = dataType.ConfigurationAs<GridConfiguration>();
            // The Rte section is optional; when it is absent, rteConfiguration is null and the
            // stylesheet loop is skipped.
            var rteConfiguration = gridConfiguration.Rte?.ToObject<TinyMceConfiguration>();

            if (rteConfiguration?.Stylesheets != null)
            {
                foreach (var stylesheet in rteConfiguration.Stylesheets)
                {
                    // add dependency for stylesheet
                    var stylesheetFile = _fileService.GetStylesheetByName(stylesheet);
                    // A name with no matching stylesheet is skipped silently rather than failing
                    // the export.
                    if (stylesheetFile != null)
                    {
                        dependencies.Add(new ArtifactDependency(stylesheetFile.GetUdi(), false, ArtifactDependencyMode.Exist));
                    }
                }
            }

            return base.ToArtifact(dataType, dependencies, contextCache);
        }
    }
}
