/*
 * Adapts a pair of delegates to the pre-value connector contract. ConvertToDeploy and
 * ConvertToLocalEnvironment forward their arguments to the toDeploy and toLocal functions given at
 * construction and return whatever those return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.PreValueConnectors
{
    [HideFromTypeFinder]
    class CustomPreValueConnector : IPreValueConnector
    {
        private readonly Func<IDictionary<string, string>, ICollection<ArtifactDependency>, IDictionary<string, string>> _toDeploy;
        private readonly Func<IDictionary<string, string>, IDictionary<string, string>> _toLocal;

        public CustomPreValueConnector(
            Func<IDictionary<string, string>, ICollection<ArtifactDependency>, IDictionary<string, string>> toDeploy,
            Func<IDictionary<string, string>, IDictionary<string, string>> toLocal)
        {
            // Neither delegate is checked for null here; a null one fails only when its conversion
            // is called.
            _toDeploy = toDeploy;
            _toLocal = toLocal;
        }

        /// <summary>
        /// The alias list is empty, so this connector names no property editor of its own.
        /// </summary>
        public IEnumerable<string> PropertyEditorAliases => Enumerable.Empty<string>();

        public IDictionary<string, string> ConvertToDeploy(IDictionary<string, string> preValues, ICollection<ArtifactDependency> dependencies)
        {
            return _toDeploy(preValues, dependencies);
        }

        public IDictionary<string, string> ConvertToLocalEnvironment(IDictionary<string, string> preValues)
        {
            return _toLocal(preValues);
        }
    }
}
