/*
 * For rich text data types, reads the TinyMCE settings from the editor section of the
 * configuration. It adds an Exist dependency for each stylesheet found by name through the file
 * service, and the base class then serializes the configuration unchanged.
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
    /// Provides a Richtext data type configuration connector.
    /// </summary>
    public class RichtextDataTypeConfigurationConnector : DataTypeConfigurationConnectorBase2
    {
        private readonly IFileService _fileService;
        
        public RichtextDataTypeConfigurationConnector(IFileService fileService)
        {
            _fileService = fileService;
        }

        public override IEnumerable<string> PropertyEditorAliases { get; } = new[] { "Umbraco.TinyMCE" };

        public override string ToArtifact(IDataType datatype, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            var rte = datatype.ConfigurationAs<RichTextConfiguration>();
            // Editor may be absent, leaving tiny null so no dependencies are added.
            var tiny = rte.Editor?.ToObject<TinyMceConfiguration>();

            if (tiny?.Stylesheets != null)
            {
                foreach(var stylesheet in tiny.Stylesheets)
                {
                    // Add dependency for stylesheet
                    var stylesheetFile = _fileService.GetStylesheetByName(stylesheet);
                    // Stylesheet names that the file service cannot resolve produce no dependency
                    // and no error.
                    if (stylesheetFile != null)
                    {
                        dependencies.Add(new ArtifactDependency(stylesheetFile.GetUdi(), false, ArtifactDependencyMode.Exist));
                    }
                }
            }

            // Dependencies only annotate the export; the returned configuration string is produced
            // by the base alone.
            return base.ToArtifact(datatype, dependencies, contextCache);
        }
    }
}
