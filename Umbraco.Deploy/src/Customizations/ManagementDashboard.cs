/*
 * Registers the deploy management dashboard view in the Settings section with an empty access-rule
 * list, weighted 55 for ordering among dashboards.
 */
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Dashboards;

namespace Umbraco.Deploy.Customizations
{
    [Weight(55)]
    public class ManagementDashboard : IDashboard
    {
        public string Alias => "deployManagement";

        public string View => "/App_Plugins/Deploy/views/dashboards/management-dashboard.html";

        public string[] Sections => new[] {Constants.Applications.Settings};

        public IAccessRule[] AccessRules => new IAccessRule[0];
    }
}
