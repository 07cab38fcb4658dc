/*
 * Collects value connector entries from configuration and exposes them as a typed sequence of
 * ValueConnectorElement, keyed by alias.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    // https://msdn.microsoft.com/en-us/library/system.configuration.configurationcollectionattribute.aspx
    internal class ValueConnectorElementCollection : ConfigurationElementCollection, IEnumerable<ValueConnectorElement>
    {
        private readonly List<ValueConnectorElement> _valueConnectors;

        public ValueConnectorElementCollection()
        {
            _valueConnectors = new List<ValueConnectorElement>();
        }

        /// <summary>
        /// Records each element it creates in the private list before configuration fills in alias
        /// and type, so the list grows by one on every call.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            var element = new ValueConnectorElement();
            _valueConnectors.Add(element);
            return element;
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ValueConnectorElement)element).Alias;
        }

        /// <summary>
        /// Hides the base non-generic enumerator so that foreach walks the private list of created
        /// elements instead of the base collection's store.
        /// </summary>
        public new IEnumerator<ValueConnectorElement> GetEnumerator()
        {
            return _valueConnectors.GetEnumerator();
        }
    }
}
