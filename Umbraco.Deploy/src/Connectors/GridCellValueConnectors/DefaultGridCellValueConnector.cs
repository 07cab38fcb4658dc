/*
 * Handles grid controls whose view is the empty string, converting local links inside the cell
 * value between node ids and UDIs. On export it rewrites the raw value and records a dependency
 * for each referenced entity. On import it converts UDIs back to node ids and stores the result as
 * JSON when it parses, otherwise as a plain string.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.GridValue;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Extensions;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors
{
    public class DefaultGridCellValueConnector : GridCellValueConnectorBase2
    {
        [System.Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public DefaultGridCellValueConnector()
        { }

        public DefaultGridCellValueConnector(IEntityService entityService, ILocalLinkParser localLinkParser) : base(entityService, localLinkParser)
        { }

        /// <summary>
        /// Matches only an empty view, so controls with any named view are left to other
        /// connectors.
        /// </summary>
        public override bool IsConnector(string view) => view == string.Empty;

        public override string GetValue(GridControl control, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            var valueWithNodeIds = control.Value.ToString();
            var dependencyUdis = new List<Udi>();
            // ToArtifact both returns the rewritten text and fills dependencyUdis with every UDI
            // it produced, which the loop below turns into dependencies.
            valueWithNodeIds = LocalLinkParser.ToArtifact(valueWithNodeIds, dependencyUdis, contextCache);

            foreach (var udi in dependencyUdis)
            {
                // Each linked entity is registered with Exist mode and the second argument false,
                // whatever kind of entity the UDI names.
                dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));
            }

            return valueWithNodeIds;
        }

        public override void SetValue(GridControl control, IContextCache contextCache)
        {
            // note: there are cases where the stored value is empty string - probably an ugly
            // hack somewhere in Umbraco - that has to be ignored
            var valueWithUdis = control.Value.ToString();
            if (string.IsNullOrEmpty(valueWithUdis)) return;

            var valueWithNodeIds = LocalLinkParser.FromArtifact(valueWithUdis, contextCache);
            // The converted string goes back through the parser below, so a JSON cell keeps its
            // structure instead of becoming one string.
            control.Value = GetValue(valueWithNodeIds);
        }

        /// <summary>
        /// For example, {"a":1} parses and is stored as a JObject, while hello fails to parse and
        /// is wrapped as a string JToken.
        /// </summary>
        private static JToken GetValue(string valueWithNodeIds) =>
            valueWithNodeIds.TryParseJson(out JToken jobject) is false ? (JToken)valueWithNodeIds : jobject;
    }
}
