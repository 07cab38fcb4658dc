using System;
using System.Configuration;
using System.Xml;

namespace Umbraco.Deploy.Configuration
{
    /// <summary>
    /// Defines a deployment workspace.
    /// </summary>
    public class WorkspaceElement : ConfigurationElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkspaceElement"/> class.
        /// </summary>
        public WorkspaceElement()
        { }

        /// <summary>
        /// Used for workspaces built in code, which leaves Id as Guid.Empty.
        /// </summary>
        internal WorkspaceElement(string name, string type, string url)
        {
            Name = name;
            Type = type;
            Url = url;
        }

        [ConfigurationProperty("id", IsRequired = true)]
        public Guid Id { get; private set; }

        /// <summary>
        /// Gets the type of the workspace ("ui" or "data").
        /// </summary>
        [ConfigurationProperty("type", IsRequired = true)]
        public string Type { get; private set; }

        [ConfigurationProperty("name", IsRequired = true)]
        public string Name { get; private set; }

        /// <summary>
        /// Gets the remote Deploy url of the workspace.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Gets the Git url of the workspace.
        /// </summary>
        public string Git
        {
            get
            {
                // insert ".scm" after the first host segment of the url,
                // then append the workspace id as the repository name

                var pos = Url.IndexOf('.');
                // A url with no dot has no host segment to extend, so Git is empty.
                if (pos == -1) return string.Empty;
                var url = Url.Insert(pos, ".scm").TrimEnd('/');

                return $"{url}/{Id}.git";
            }
        }

        /// <summary>
        /// Creates a worksapce.
        /// </summary>
        internal static WorkspaceElement CreateWorkspace(string name, string type, string url)
        {
            return new WorkspaceElement(name, type, url);
        }

        /// <summary>
        /// Reads attributes and text by hand; a missing or invalid id becomes Guid.Empty and
        /// missing strings become empty.
        /// </summary>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            Id = Guid.TryParse(reader.GetAttribute("id") ?? string.Empty, out var id) ? id : Guid.Empty;
            Name = reader.GetAttribute("name") ?? string.Empty;
            Type = reader.GetAttribute("type") ?? string.Empty;
            // The url is the element's text content, trimmed.
            Url = reader.ReadElementContentAsString().Trim();
        }

    }
}
