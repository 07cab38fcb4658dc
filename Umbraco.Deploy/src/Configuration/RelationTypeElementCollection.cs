/*
 * Creates relationType elements, keeps every created one in a list and keys them by alias; the
 * typed enumerator returns that list.
 */
using System.Collections.Generic;
using System.Configuration;

namespace Umbraco.Deploy.Configuration
{
    internal class RelationTypeElementCollection : ConfigurationElementCollection , IEnumerable<RelationTypeElement>
    {
        private readonly List<RelationTypeElement> _relationTypes;

        public RelationTypeElementCollection()
        {
            _relationTypes = new List<RelationTypeElement>();
        }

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
        /// Hides the base enumerator, so foreach and the ToList call in DeploySettings see
        /// RelationTypeElement instances in the order CreateNewElement made them.
        /// </summary>
        public new IEnumerator<RelationTypeElement> GetEnumerator()
        {
            return _relationTypes.GetEnumerator();

        }

    }
}
