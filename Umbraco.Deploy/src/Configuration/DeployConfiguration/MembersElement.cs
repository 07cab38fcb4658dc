/*
 * Reads the members element: which member deployment operations are allowed (None when omitted)
 * and whether member groups transfer as content (false when omitted). DeploySettings copies both
 * values.
 */
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    internal class MembersElement : ConfigurationElement
    {
        [ConfigurationProperty("allowMembersDeploymentOperations", DefaultValue = MembersDeploymentOperations.None)]
        public MembersDeploymentOperations AllowMembersDeploymentOperations => (MembersDeploymentOperations)this["allowMembersDeploymentOperations"];

        [ConfigurationProperty("transferMemberGroupsAsContent", DefaultValue = false)]
        public bool TransferMemberGroupsAsContent => (bool)this["transferMemberGroupsAsContent"];
    }
}
