// Stand-in for the host CMS: the collections of the back office that composers fill.
using Umbraco.Core.Composing;
using Umbraco.Web.Dashboards;

namespace Umbraco.Web
{
    public static class WebCompositionExtensions
    {
        /// <summary>
        /// Gets the builder of the back-office dashboards.
        /// </summary>
        public static DashboardCollectionBuilder Dashboards(this Composition composition)
            => composition.WithCollectionBuilder<DashboardCollectionBuilder>();
    }
}
