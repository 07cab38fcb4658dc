/*
 * Prevalue connector for the TinyMCE rich text editor. On export it parses the JSON in the
 * "editor" prevalue and looks up each listed stylesheet by name. It records each stylesheet found
 * as an ArtifactDependency with mode Exist. The prevalues themselves are returned unchanged in
 * both directions.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.PreValueConnectors
{
    public class RichtextPreValueConnector : IPreValueConnector
    {
        private readonly IFileService _fileService;

        public RichtextPreValueConnector(IFileService fileService)
        {
            _fileService = fileService;
        }

        public virtual IEnumerable<string> PropertyEditorAliases
            => new[] { "Umbraco.TinyMCEv3" };

        public virtual IDictionary<string, string> ConvertToDeploy(IDictionary<string, string> preValues, ICollection<ArtifactDependency> dependencies)
        {
            // Without an "editor" entry nothing is parsed and no dependency is added.
            if (preValues.TryGetValue("editor", out var editorValue))
            {
                var config = JsonConvert.DeserializeObject<TinyMceConfiguration>(editorValue);
                var stylesheets = config.Stylesheets;
                // A configuration listing no stylesheets adds no dependencies.
                if (stylesheets != null)
                {
                    foreach (var name in stylesheets)
                    {
                        var stylesheet = _fileService.GetStylesheetByName(name);
                        // Names the file service cannot resolve are skipped silently rather than
                        // causing an error.
                        if (stylesheet != null)
                            dependencies.Add(new ArtifactDependency(stylesheet.GetUdi(), false, ArtifactDependencyMode.Exist));
                    }
                }
            }

            return preValues;
        }

        public virtual IDictionary<string, string> ConvertToLocalEnvironment(IDictionary<string, string> preValues)
        {
            return preValues;
        }
    }
}
