// Stand-in for the host CMS: the builder of the back-office dashboards.
using Umbraco.Core.Composing;
using Umbraco.Core.Dashboards;

namespace Umbraco.Web.Dashboards
{
    /// <summary>
    /// Builds the back-office dashboards, ordered by weight. The host adds its own
    /// (<see cref="ContentDashboard"/>) and the dashboard types found in the plugins.
    /// </summary>
    public class DashboardCollectionBuilder : WeightedCollectionBuilderBase<DashboardCollectionBuilder, DashboardCollection, IDashboard>
    {
        protected override DashboardCollectionBuilder This => this;
    }
}
