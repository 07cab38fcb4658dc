/*
 * Reads the dictionary element's transferDictionaryAsContent flag, which is false when omitted;
 * DeploySettings copies it into TransferDictionaryAsContent.
 */
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    internal class DictionaryElement : ConfigurationElement
    {
        [ConfigurationProperty("transferDictionaryAsContent", DefaultValue = false)]
        public bool TransferDictionaryAsContent => (bool)this["transferDictionaryAsContent"];
    }
}
