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

        /// <summary>
        /// Forms can be selected for a partial restore unless this is set to false.
        /// </summary>
        [ConfigurationProperty("allowFormsSelectForPartialRestore", DefaultValue = true)]
        public bool AllowFormsSelectForPartialRestore => (bool)this["allowFormsSelectForPartialRestore"];
    }
}
