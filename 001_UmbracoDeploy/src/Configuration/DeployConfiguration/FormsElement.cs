using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    internal class FormsElement : ConfigurationElement
    {
        /// <summary>
        /// Forms are transferred as content unless this is set to false.
        /// </summary>
        [ConfigurationProperty("transferFormsAsContent", DefaultValue = true)]
        public bool TransferFormsAsContent => (bool)this["transferFormsAsContent"];
    }
}
