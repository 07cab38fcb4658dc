using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.GridValue;
using Umbraco.Core.Services;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors
{
    /// <summary>
    /// Provides a base class for text grid control value connectors.
    /// </summary>
    public class RichtextGridCellValueConnector : GridCellValueConnectorBase2
    {
        /// <summary>
        /// Rewrites media image sources in the rich text.
        /// </summary>
        private readonly IImageSourceParser _imageSourceParser;
        /// <summary>
        /// Rewrites macros embedded in the rich text.
        /// </summary>
        private readonly IMacroParser _macroParser;

        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public RichtextGridCellValueConnector(IImageSourceParser imageSourceParser, IMacroParser macroParser)
        {
            _imageSourceParser = imageSourceParser;
            _macroParser = macroParser;
        }

        public RichtextGridCellValueConnector(IEntityService entityService, ILocalLinkParser localLinkParser, IImageSourceParser imageSourceParser, IMacroParser macroParser)
            : base(entityService, localLinkParser)
        {
            _imageSourceParser = imageSourceParser;
            _macroParser = macroParser;
        }

        #region Overrides of DataValueConnectorBase

        /// <summary>
        /// Get a value indicating whether this connector can connect a grid control value.
        /// </summary>
        /// <param name="view">The alias of the Grid Editor type.</param>
        /// <returns>A value indicating whether this connector can connect the grid control editor with specified alias.</returns>
        public override bool IsConnector(string view) => view == "rte";

        /// <summary>
        /// Gets the value of a grid control.
        /// </summary>
        /// <param name="control">The grid control.</param>
        /// <param name="dependencies">Define artifact dependencies.</param>
        /// <param name="contextCache"></param>
        /// <returns>value of this grid control.</returns>
        public override string GetValue(GridControl control, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            var valueString = control.Value.ToString();

            // Collects every udi the three parsers find, whether link, media or macro.
            var udis = new List<Udi>();
            valueString = LocalLinkParser.ToArtifact(valueString, udis, contextCache);
            valueString = _imageSourceParser.ToArtifact(valueString, udis, contextCache);
            // The same order of parsers is used in SetValue, so each step sees text already
            // rewritten by the one before.
            valueString = _macroParser.ToArtifact(valueString, udis, contextCache);

            foreach (var udi in udis)
            {
                // Macro dependency, using type Match
                if (udi.EntityType == "macro")
                {
                    // Macros must match on the target; other references only need to exist.
                    dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Match));
                }
                else
                {
                    dependencies.Add(new ArtifactDependency(udi, false, ArtifactDependencyMode.Exist));
                }
            }

            return valueString;
        }

        /// <summary>
        /// Sets a value on a grid control.
        /// </summary>
        /// <param name="control">The grid control.</param>
        /// <param name="contextCache"></param>
        public override void SetValue(GridControl control, IContextCache contextCache)
        {
            var valueString = control.Value.ToString();
            // Only an empty string is skipped; whitespace still goes through the parsers.
            if (string.IsNullOrEmpty(valueString))
                return;

            valueString = LocalLinkParser.FromArtifact(valueString, contextCache);
            valueString = _imageSourceParser.FromArtifact(valueString, contextCache);
            valueString = _macroParser.FromArtifact(valueString, contextCache);

            control.Value = valueString;
        }
        #endregion
    }
}
