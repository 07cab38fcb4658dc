/*
 * Adapts a pair of caller-supplied delegates to the value connector contract. GetValue hands the
 * property and the dependency collection to the getter delegate, and SetValue hands content, alias
 * and value to the setter delegate, so all conversion logic lives with whoever builds the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;

namespace Umbraco.Deploy.ValueConnectors
{
    /// <summary>
    /// Implements <see cref="IValueConnector"/> with delegates.
    /// </summary>
    [HideFromTypeFinder]
    internal class CustomValueConnector : IValueConnector
    {
        private readonly Func<Property, ICollection<ArtifactDependency>, string> _getValue;
        private readonly Action<IContentBase, string, string> _setValue;

        public CustomValueConnector(Func<Property, ICollection<ArtifactDependency>, string> getValue, Action<IContentBase, string, string> setValue)
        {
            _getValue = getValue;
            _setValue = setValue;
        }

        /// <summary>
        /// Reports no property editor aliases at all. Unlike the other connectors, this one is not
        /// virtual.
        /// </summary>
        public IEnumerable<string> PropertyEditorAliases => Enumerable.Empty<string>();

        public string GetValue(Property property, ICollection<ArtifactDependency> dependencies)
        {
            return _getValue(property, dependencies);
        }

        public void SetValue(IContentBase content, string alias, string value)
        {
            _setValue(content, alias, value);
        }
    }
}
