using System;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Dashboards;

namespace Umbraco.Deploy.Cloud.Customizations
{
    /// <summary>
    /// Represents a dashboard.
    /// </summary>
    [Weight(10)]
    public class CloudDashboard : IDashboard
    {
        /// <inheritdoc />
        public string Alias => "deploy";

        /// <inheritdoc />
        public string View => "/App_Plugins/Deploy/views/dashboards/cloud-dashboard.html";

        /// <inheritdoc />
        public string[] Sections { get; } = { Constants.Applications.Content };

        /// <inheritdoc />
        public IAccessRule[] AccessRules { get; } = Array.Empty<IAccessRule>();
    }
}
