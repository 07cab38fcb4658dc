using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.GridValue;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors
{
    /// <summary>
    /// Provides a base class for macro grid control value connectors.
    /// </summary>
    public class MacroGridCellValueConnector : GridCellValueConnectorBase2
    {
        /// <summary>
        /// Provides information about a grid macro value.
        /// </summary>
        internal class GridMacroValue
        {
            /// <summary>
            /// Gets or sets the Macro Alias.
            /// </summary>
            /// <value>
            /// The Macro Alias.
            /// </value>
            [JsonProperty("macroAlias")]
            public string MacroAlias { get; set; }

            /// <summary>
            /// Gets or sets the Macro Parameters.
            /// </summary>
            /// <value>
            /// The Macro Parameters.
            /// </value>
            /// <remarks>The parameters are stored a dictionary indexed by the parameter name eg.
            /// __MacroAlias":"BodyTextRedirect",
            /// "macroParamsDictionary":{"body":"&lt;p>Hello world&lt;/p>"}.
            /// <para>
            /// Each parameter value will have a PropertyValueConnector associated with it.
            /// </para>
            /// </remarks>
            [JsonProperty("macroParamsDictionary")]
            public JObject MacroParamsDictionary { get; set; }
        }

        /// <summary>
        /// Resolves macro parameter values between local ids and portable references, collecting
        /// any referenced udis along the way.
        /// </summary>
        private readonly IMacroParser _macroParser;
        /// <summary>
        /// Used through the context cache to look up the macro definition by alias.
        /// </summary>
        private readonly IMacroService _macroService;

        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public MacroGridCellValueConnector(IMacroParser macroParser, IMacroService macroService)
        {
            _macroParser = macroParser;
            _macroService = macroService;
        }

        public MacroGridCellValueConnector(IEntityService entityService, ILocalLinkParser localLinkParser, IMacroParser macroParser, IMacroService macroService)
            : base(entityService, localLinkParser)
        {
            _macroParser = macroParser;
            _macroService = macroService;
        }

        #region Overrides of DataValueConnectorBase

        /// <summary>
        /// Get a value indicating whether this connector can connect a grid control value.
        /// </summary>
        /// <param name="view">The alias of the Grid Editor type.</param>
        /// <returns>A value indicating whether this connector can connect the grid control editor with specified alias.</returns>
        public override bool IsConnector(string view) => view == "macro";

        /// <summary>
        /// Gets the value of a grid control.
        /// </summary>
        /// <param name="control">The grid control.</param>
        /// <param name="dependencies">Define artifact dependencies.</param>
        /// <param name="contextCache"></param>
        /// <returns>value of this grid control.</returns>
        public override string GetValue(GridControl control, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            // Only whitespace blanks are skipped here; SetValue below skips only an empty string.
            var valueString = control.Value.ToString();
            if (string.IsNullOrWhiteSpace(valueString))
                return null;

            // A value naming an unknown macro makes ProcessValue return null, and null is then
            // returned here as well.
            return ProcessValue(valueString, dependencies, Direction.ToArtifact, contextCache)?.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Sets a value on a grid control.
        /// </summary>
        /// <param name="control">The grid control.</param>
        /// <param name="contextCache"></param>
        public override void SetValue(GridControl control, IContextCache contextCache)
        {
            var valueString = control.Value.ToString();
            if (string.IsNullOrEmpty(valueString))
            {
                control.Value = null;
                return;
            }

            // Dependencies are passed as null; ProcessValue only adds to them when going to an
            // artifact.
            control.Value = ProcessValue(valueString, null, Direction.FromArtifact, contextCache);
        }

        #endregion

        /// <summary>
        /// Processes a macro value for deployment
        /// </summary>
        private JToken ProcessValue(JToken value, ICollection<ArtifactDependency> dependencies, Direction direction, IContextCache contextCache)
        {
            // Filled by the macro parser with udis found in parameter values, then turned into
            // Exist dependencies.
            var macroUdisForParsing = new List<Udi>();

            var macroValue = JsonConvert.DeserializeObject<GridMacroValue>(value.ToString());
            var macroDefinition = contextCache.GetMacroByAlias(_macroService, macroValue.MacroAlias);
            // An alias with no macro definition drops the whole value rather than keeping it
            // unconverted.
            if (macroDefinition == null)
            {
                return null;
            }

            if (direction == Direction.ToArtifact)
            {
                // The macro itself is a Match dependency, while the items its parameters point at
                // only need to exist.
                dependencies.Add(new ArtifactDependency(macroDefinition.GetUdi(), false, ArtifactDependencyMode.Match));
            }

            foreach (var param in macroValue.MacroParamsDictionary)
            {
                // Parameters the macro definition does not declare are left as they are, since
                // there is no editor alias to convert them with.
                if (macroDefinition.Properties.TryGetValue(param.Key, out var macroProperty))
                {
                    var convertedValue = _macroParser.ReplaceAttributeValue(param.Value.ToString(), macroProperty.EditorAlias, macroUdisForParsing, direction);
                    // Setting a property value by key keeps the enumerated set of keys unchanged,
                    // so the loop over the same object can continue.
                    macroValue.MacroParamsDictionary.Property(param.Key).Value = convertedValue;
                }
            }

            if (direction == Direction.ToArtifact)
            {
                foreach (var macroUdi in macroUdisForParsing)
                {
                    dependencies.Add(new ArtifactDependency(macroUdi, false, ArtifactDependencyMode.Exist));
                }
            }

            // The result is rebuilt from the typed model, so only macroAlias and
            // macroParamsDictionary survive.
            return JToken.FromObject(macroValue);
        }
    }
}
