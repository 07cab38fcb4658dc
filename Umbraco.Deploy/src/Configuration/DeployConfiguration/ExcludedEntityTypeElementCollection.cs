/*
 * Collects excluded-entity-type entries from configuration and exposes them as a typed sequence of
 * ExcludedEntityTypeElement, keyed by their type attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    // https://msdn.microsoft.com/en-us/library/system.configuration.configurationcollectionattribute.aspx
    internal class ExcludedEntityTypeElementCollection : ConfigurationElementCollection, IEnumerable<ExcludedEntityTypeElement>
    {
        private readonly List<ExcludedEntityTypeElement> _excludedEntityTypes;

        public ExcludedEntityTypeElementCollection()
        {
            _excludedEntityTypes = new List<ExcludedEntityTypeElement>();
        }

        /// <summary>
        /// Records each element it creates in the private list before configuration fills in its
        /// attributes, so the list grows by one on every call.
        /// </summary>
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
        /// Hides the base non-generic enumerator so that foreach over this typed collection walks
        /// the private list of created elements instead of the base collection's own store.
        /// </summary>
        public new IEnumerator<ExcludedEntityTypeElement> GetEnumerator()
        {
            return _excludedEntityTypes.GetEnumerator();
        }
    }
}
