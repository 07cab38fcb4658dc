/*
 * Creates valueConnector elements, stores each created element in a list and keys them by alias,
 * so DeploySettings can copy them out as IValueConnectorSetting values.
 */
using System.Collections.Generic;
using System.Configuration;

namespace Umbraco.Deploy.Configuration
{
    internal class ValueConnectorElementCollection : ConfigurationElementCollection , IEnumerable<ValueConnectorElement>
    {
        private readonly List<ValueConnectorElement> _valueConnectors;

        public ValueConnectorElementCollection()
        {
            _valueConnectors = new List<ValueConnectorElement>();
        }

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
        /// Hides the base enumerator; yields the recorded elements in the order CreateNewElement
        /// made them.
        /// </summary>
        public new IEnumerator<ValueConnectorElement> GetEnumerator()
        {
            return _valueConnectors.GetEnumerator();

        }

    }
}
