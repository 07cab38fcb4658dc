/*
 * Loads per-user back office settings from config/cloudUsers.config under the site root and keeps
 * them for the object's lifetime. GetBackOfficeConfiguration turns each Group element into a
 * BackOfficeUserConfigElement. GetNodeValue supplies each child value or its default. The list is
 * stored in _resolved, so later calls return it without reading the disk. A missing file or an
 * XmlException yields a list holding only GetDefaultConfig's wildcard entry, and callers can also
 * use that method directly as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Cloud.Models;

namespace Umbraco.Deploy.Cloud.Configuration
{
    internal class BackOfficeUserConfigManager
    {
        private readonly ILogger _logger;
        private readonly string _siteroot;
        /// <summary>
        /// Null until the first GetBackOfficeConfiguration call. After that it holds the result,
        /// even an empty list when the file has no Group elements, and is not reloaded.
        /// </summary>
        private ReadOnlyCollection<BackOfficeUserConfigElement> _resolved;

        public BackOfficeUserConfigManager(ILogger logger, string siteroot)
        {
            if (logger == null) throw new ArgumentNullException("logger");
            if (siteroot == null) throw new ArgumentNullException("siteroot");
            _logger = logger;
            _siteroot = siteroot;
        }

        public ReadOnlyCollection<BackOfficeUserConfigElement> GetBackOfficeConfiguration()
        {
            if (_resolved != null)
            {
                return _resolved;
            }

            var backOfficeConfigs = new List<BackOfficeUserConfigElement>();
            var backofficeXmlpath = Path.Combine(_siteroot, "config/cloudUsers.config");
            if (!File.Exists(backofficeXmlpath))
            {                
                _logger.Debug<BackOfficeUserConfigManager>("CloudUsers.config file doesn't exist, using default options. Looked at {xmlFile}", backofficeXmlpath);
                backOfficeConfigs.Add(GetDefaultConfig());
                _resolved = new ReadOnlyCollection<BackOfficeUserConfigElement>(backOfficeConfigs);
                return _resolved;
            }

            try
            {
                var backOfficeConfigXml = new XmlDocument();
                backOfficeConfigXml.Load(backofficeXmlpath);

                // //Group matches Group elements at any depth. Each becomes one entry in document
                // order, and the selection code relies on that order when several entries match.
                var groupNodes = backOfficeConfigXml.SelectNodes("//Group");

                if (groupNodes != null)
                    foreach (XmlNode groupNode in groupNodes)
                    {
                        // The match and matchEmail attributes become CloudUserType and EmailMatch.
                        // A missing attribute gives an empty string, which the email-matching code
                        // treats as having no email rule.
                        var config = new BackOfficeUserConfigElement(
                            cloudUserType: groupNode.Attributes?["match"] != null ? groupNode.Attributes["match"].Value : string.Empty,
                            emailMatch: groupNode.Attributes?["matchEmail"] != null ? groupNode.Attributes["matchEmail"].Value : string.Empty,

                            userGroup: GetNodeValue("UserGroup", groupNode, "admin", node =>
                            {
                                // Runs only when the UserGroup element has non-empty text. That
                                // text is the group alias, and the optional attributes add start
                                // nodes, default permissions and sections.
                                var alias = node.InnerText;
                                var startNodeContent = node.AttributeValue<Guid>("startNodeContent");
                                var startNodeMedia = node.AttributeValue<Guid>("startNodeMedia");
                                var defaultPermissions = node.AttributeValue<string>("defaultPermissions");
                                // Sections are comma-separated with blank entries dropped, e.g.
                                // "content,,media" gives content and media. Without the attribute,
                                // sections is null.
                                var sections = node.AttributeValue<string>("sections")?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                return new BackOfficeUserGroupConfigElement(
                                    alias, 
                                    startNodeContent, 
                                    startNodeMedia, 
                                    defaultPermissions, 
                                    sections);
                            }),


                            language: GetNodeValue<string>("Language", groupNode, "en"),
                            disableBackOfficeAccess: GetNodeValue<bool>("DisableUmbracoAccess", groupNode, false),
                            startNodeContent: GetNodeValue<Guid>("StartNodeContent", groupNode, Guid.Empty),
                            startNodeMedia: GetNodeValue<Guid>("StartNodeMedia", groupNode, Guid.Empty)
                        );

                        backOfficeConfigs.Add(config);
                    }
            }
            catch (XmlException ex)
            {
                // Load throws before any Group is read, so the list is normally still empty here
                // and ends up holding just the default entry.
                _logger.Error<BackOfficeUserConfigManager>(ex, "CloudUsers.config is corrupt, using default options");
                backOfficeConfigs.Add(GetDefaultConfig());
            }

            _resolved = new ReadOnlyCollection<BackOfficeUserConfigElement>(backOfficeConfigs);
            return _resolved;
        }

        /// <summary>
        /// Selects the named direct child of parentNode. When that child has non-empty text, the
        /// factory builds T from the node, or else the text is converted with TryConvertTo.
        /// Otherwise the miss is logged and defaultValue is converted instead, e.g.
        /// &lt;Language&gt;da&lt;/Language&gt; gives "da" while an empty or missing Language gives
        /// "en".
        /// </summary>
        private T GetNodeValue<T>(string nodeName, XmlNode parentNode, object defaultValue, Func<XmlNode, T> factory = null)
        {
            XmlNode node = parentNode?.SelectSingleNode(nodeName);
            if (node != null && !string.IsNullOrEmpty(node.InnerText))
            {
                return factory != null 
                    ? factory(node) 
                    : node.InnerText.TryConvertTo<T>().Result;
            }
            else
            {
                // if no value, log debug and continue
                _logger.Debug<BackOfficeUserConfigManager>("Configuration value '{nodeName}' in CloudUsers not found, using default value '{defaultValue}' instead", nodeName, defaultValue);

                // return default value if configured
                return defaultValue.TryConvertTo<T>().Result;
            }
        }

        /// <summary>
        /// CloudUserType "*" lets the extension's wildcard lookup find this entry. It has no email
        /// rule, the admin group, English, access left enabled and no start nodes.
        /// </summary>
        public BackOfficeUserConfigElement GetDefaultConfig()
        {
            return new BackOfficeUserConfigElement(
                "*", string.Empty,
                new BackOfficeUserGroupConfigElement("admin"),
                "en", false, Guid.Empty, Guid.Empty);
        }
    }
}
