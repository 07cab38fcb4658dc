// Stand-in for the host CMS: the back-office dashboards.
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.Dashboards;

namespace Umbraco.Web.Dashboards
{
    /// <summary>
    /// The back-office dashboards, lightest first.
    /// </summary>
    public class DashboardCollection : BuilderCollectionBase<IDashboard>
    {
        public DashboardCollection(IEnumerable<IDashboard> items)
            : base(items)
        { }
    }
}
