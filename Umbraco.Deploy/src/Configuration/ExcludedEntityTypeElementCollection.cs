/*
 * Builds the excludedEntityTypes elements, records each one it creates and keys them by type, so
 * callers can enumerate them as typed elements.
 */
using System.Collections.Generic;
using System.Configuration;

namespace Umbraco.Deploy.Configuration
{
    internal class ExcludedEntityTypeElementCollection : ConfigurationElementCollection , IEnumerable<ExcludedEntityTypeElement>
    {
        private readonly List<ExcludedEntityTypeElement> _excludedEntityTypes;

        public ExcludedEntityTypeElementCollection()
        {
            _excludedEntityTypes = new List<ExcludedEntityTypeElement>();
        }

        protected override ConfigurationElement CreateNewElement()
        {
            var element = new ExcludedEntityTypeElement();
            _excludedEntityTypes.Add(element);
            return element;
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ExcludedEntityTypeElement)element).Type;
        }

        /// <summary>
        /// Hides the base enumerator: it walks the list filled by CreateNewElement, in creation
        /// order, rather than the base keyed store.
        /// </summary>
        public new IEnumerator<ExcludedEntityTypeElement> GetEnumerator()
        {
            return _excludedEntityTypes.GetEnumerator();
        }

    }
}
