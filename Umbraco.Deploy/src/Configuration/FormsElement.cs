/*
 * Forms options; transferFormsAsContent defaults to true when the attribute is omitted, matching
 * DefaultSettings.
 */
using System.Configuration;

namespace Umbraco.Deploy.Configuration
{

    internal class FormsElement : ConfigurationElement
    {
        [ConfigurationProperty("transferFormsAsContent", DefaultValue = true, IsRequired = false)]
        public bool TransferFormsAsContent => (bool)this["transferFormsAsContent"];
    }
}
