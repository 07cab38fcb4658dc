using System;
using System.Configuration;
using System.Xml;

namespace Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration
{
    public class WorkspaceElement : ConfigurationElement, IWorkspace
    {
        public WorkspaceElement()
        { }

        internal WorkspaceElement(string name, string type, string url)
        {
            Name = name;
            Type = type;
            Url = url;
        }

        //
        // Gets the value of the 'id' property.
        //
        [ConfigurationProperty("id", IsRequired = true)]
        public Guid Id { get; private set; }

        //
        // Gets the value of the 'type' property.
        //
        [ConfigurationProperty("type", IsRequired = true)]
        public string Type { get; private set; }

        //
        // Gets the value of the 'name' property.
        //
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name { get; private set; }

        // we don't want to have the Url set by configuration
        // then configuration will need to permanently edit web.config
        // when the url changes, and that's .. bleh
        // so we override the serialize/deserialize methods to control url manually
        public string Url { get; private set; }

        /// <summary>
        /// Derived from the URL host; for any host that does not split into exactly four
        /// dot-separated labels, an empty string is returned. For a.b.c.d, the result is
        /// ".../b/a.git".
        /// </summary>
        public string Git
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Url))
                {
                    return string.Empty;
                }

                if (!TryCreateUri(Url, out var uri))
                {
                    return string.Empty;
                }

                var parts = uri.Host.Split('.');
                if (parts.Length != 4)
                {
                    return string.Empty;
                }

                return "https://scm.cloudhost.example/" + parts[1] + "/" + parts[0] + ".git";
            }
        }

        private bool TryCreateUri(string url, out Uri uri)
        {
            try
            {
                uri = new Uri(url);
                return true;
            }
            catch (Exception)
            {
                uri = null;
                return false;
            }
        }

        //Create new item with runtime generated url
        internal static WorkspaceElement CreateWorkspace(string name, string type, string url)
        {
            return new WorkspaceElement(name, type, url);
        }

        /// <summary>
        /// Attributes are read by hand, so a missing attribute becomes empty (and a bad id becomes
        /// Guid.Empty) instead of failing, and the URL is taken from the element text.
        /// </summary>
        protected override void DeserializeElement(XmlReader reader, bool serializeCollectionKey)
        {
            Id = Guid.TryParse(reader.GetAttribute("id") ?? string.Empty, out var guid)
                ? guid
                : Guid.Empty;
            Name = reader.GetAttribute("name") ?? string.Empty;
            Type = reader.GetAttribute("type") ?? string.Empty;
            // This consumes the element, so the reader then sits past it.
            Url = reader.ReadElementContentAsString().Trim();
        }
    }
}
