/*
 * Builds WorkspaceElement objects for the configuration system and keeps each one it creates, so
 * typed enumeration returns them in creation order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

namespace Umbraco.Deploy.Configuration
{
    public class WorkspaceCollection : ConfigurationElementCollection, IEnumerable<WorkspaceElement>
    {
        private readonly List<WorkspaceElement> _workspace;

        public WorkspaceCollection()
        {
            _workspace = new List<WorkspaceElement>();
        }

        protected override ConfigurationElement CreateNewElement()
        {
            var elem = new WorkspaceElement();
            _workspace.Add(elem);
            return elem;
        }

        /// <summary>
        /// The base collection identifies each element by its Name.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((WorkspaceElement)element).Name;
        }

        /// <summary>
        /// Hides the base non-generic enumerator, so callers typed as
        /// IEnumerable&lt;WorkspaceElement&gt; enumerate the private list.
        /// </summary>
        public new IEnumerator<WorkspaceElement> GetEnumerator()
        {
            return _workspace.GetEnumerator();
        }
    }
}
