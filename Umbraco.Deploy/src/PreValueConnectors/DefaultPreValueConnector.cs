/*
 * Fallback prevalue connector registered under the wildcard alias "*". The collection uses it when
 * no connector matches an editor alias. It returns prevalues unchanged both ways and adds no
 * dependencies.
 */
using System.Collections.Generic;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.PreValueConnectors
{
    public class DefaultPreValueConnector : IPreValueConnector
    {
        public IEnumerable<string> PropertyEditorAliases
            => new[] { "*" };

        public IDictionary<string, string> ConvertToDeploy(IDictionary<string, string> preValues, ICollection<ArtifactDependency> dependencies)
        {
            return preValues;
        }

        public IDictionary<string, string> ConvertToLocalEnvironment(IDictionary<string, string> preValues)
        {
            return preValues;
        }
    }
}
