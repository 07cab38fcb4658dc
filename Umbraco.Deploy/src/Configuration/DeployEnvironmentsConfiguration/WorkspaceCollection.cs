using System.Collections.Generic;
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration
{
    //
    // An ConfigurationElementCollection consisting of serverData elements.
    //
    public class WorkspaceCollection : ConfigurationElementCollection, IEnumerable<WorkspaceElement>
    {
        //
        // The collection.
        //
        private readonly List<WorkspaceElement> _workspace;

        //
        // Default constructor. Initializes a new instance.
        //
        public WorkspaceCollection()
        {
            _workspace = new List<WorkspaceElement>();
        }

        //
        // Creates a new serverData element and adds it to the collection.
        //
        protected override ConfigurationElement CreateNewElement()
        {
            var newWorkspace = new WorkspaceElement();
            // Every element created is recorded here, including any that the configuration system
            // creates but does not keep.
            _workspace.Add(newWorkspace);
            return newWorkspace;
        }

        //
        // Gets the key for a serverData element.
        //
        protected override object GetElementKey(ConfigurationElement element)
        {
            // Elements are keyed by name, so names must be unique in the config.
            return ((WorkspaceElement)element).Name;
        }

        public new IEnumerator<WorkspaceElement> GetEnumerator()
        {
            return _workspace.GetEnumerator();
        }
    }
}
