using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.PreValueConnectors
{
    /// <summary>
    /// Pre-values are not rewritten in either direction; only the RTE stylesheets are recorded as
    /// dependencies.
    /// </summary>
    public class GridPreValueConnector : IPreValueConnector
    {
        private readonly IFileService _fileService;

        public GridPreValueConnector(IFileService fileService)
        {
            _fileService = fileService;
        }

        public virtual IEnumerable<string> PropertyEditorAliases => new[] { "Umbraco.Grid" };

        public virtual IDictionary<string, string> ConvertToDeploy(IDictionary<string, string> preValues, ICollection<ArtifactDependency> dependencies)
        {

            // the "rte" pre-value contains JSON describing the RTE configuration,
            // including the stylesheets it uses, which are added as dependencies

            if (preValues.TryGetValue("rte", out var stylesheets))
            {
                // The "rte" value is expected to be JSON for a TinyMceConfiguration; an empty
                // or null value yields no configuration and thus no dependencies.
                var config = JsonConvert.DeserializeObject<TinyMceConfiguration>(stylesheets);

                if (config?.Stylesheets != null)
                {
                    foreach (var stylesheet in config.Stylesheets)
                    {
                        var file = _fileService.GetStylesheetByName(stylesheet);
                        // the file may not exist, in which case we cannot map it
                        // the value will be what it is, and running the config may log warnings
                        if (file != null)
                        {
                            // add UDI dependency
                            dependencies.Add(new ArtifactDependency(file.GetUdi(), false, ArtifactDependencyMode.Exist));
                        }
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
