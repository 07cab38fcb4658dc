/*
 * Adapts three caller-supplied delegates into a grid cell value connector, so a connector can be
 * built without writing a subclass. IsConnector, GetValue and SetValue each forward to the
 * matching delegate. The two overloads without a cache route to the cache-aware overloads with
 * PassThroughCache.Instance. The cache-aware overloads then drop the cache, so the delegates never
 * receive it.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models.GridValue;
using Umbraco.Deploy.Core;

namespace Umbraco.Deploy.Connectors.GridCellValueConnectors
{
    [HideFromTypeFinder]
    public class CustomGridCellValueConnector : IGridCellValueConnector2
    {
        /// <summary>
        /// Chooses which grid editor aliases this connector handles; the other two delegates are
        /// only reached through a connector that this test selected.
        /// </summary>
        private readonly Func<string, bool> _isConnector;
        private readonly Func<GridControl, ICollection<ArtifactDependency>, string> _getValue;
        private readonly Action<GridControl> _setValue;

        public CustomGridCellValueConnector(
            Func<string, bool> isConnector,
            Func<GridControl, ICollection<ArtifactDependency>, string> getValue,
            Action<GridControl> setValue)
        {
            _isConnector = isConnector;
            _getValue = getValue;
            _setValue = setValue;
        }

        public bool IsConnector(string alias) => _isConnector(alias);

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public string GetValue(GridControl gridControl, ICollection<ArtifactDependency> dependencies) =>
            GetValue(gridControl, dependencies, PassThroughCache.Instance);

        /// <summary>
        /// The contextCache argument is not passed on, so the getValue delegate works only with the
        /// control and the dependency collection it appends to.
        /// </summary>
        public string GetValue(GridControl control, ICollection<ArtifactDependency> dependencies, IContextCache contextCache) =>
            _getValue(control, dependencies);

        [Obsolete("Use the overload accepting IContextCache instead. This overload will be removed in a future version.")]
        public void SetValue(GridControl gridControl) =>
            SetValue(gridControl, PassThroughCache.Instance);
        
        public void SetValue(GridControl control, IContextCache contextCache) =>
            _setValue(control);
    }
}
