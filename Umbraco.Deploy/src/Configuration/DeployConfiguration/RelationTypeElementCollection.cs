/*
 * Collects relation type entries from configuration and exposes them as a typed sequence of
 * RelationTypeElement, keyed by alias.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    // https://msdn.microsoft.com/en-us/library/system.configuration.configurationcollectionattribute.aspx
    internal class RelationTypeElementCollection : ConfigurationElementCollection, IEnumerable<RelationTypeElement>
    {
        private readonly List<RelationTypeElement> _relationTypes;

        public RelationTypeElementCollection()
        {
            _relationTypes = new List<RelationTypeElement>();
        }

        /// <summary>
        /// Records each element it creates in the private list before configuration fills in alias
        /// and mode, so the list grows by one on every call.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            var element = new RelationTypeElement();
            _relationTypes.Add(element);
            return element;
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RelationTypeElement)element).Alias;
        }

        /// <summary>
        /// Hides the base non-generic enumerator so that foreach walks the private list of created
        /// elements instead of the base collection's store.
        /// </summary>
        public new IEnumerator<RelationTypeElement> GetEnumerator()
        {
            return _relationTypes.GetEnumerator();
        }
    }
}
