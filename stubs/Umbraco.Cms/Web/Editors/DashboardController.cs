// Stand-in for the host CMS: the back office's dashboards of a section.
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Umbraco.Web.Dashboards;
using Umbraco.Web.Mvc;
using Umbraco.Web.WebApi;

namespace Umbraco.Web.Editors
{
    /// <summary>
    /// Gives the back-office client the dashboards of a section (the host's and the plugins', lightest first), when
    /// the signed-in user may use that section.
    /// </summary>
    [PluginController("UmbracoApi")]
    [IsBackOffice]
    public class DashboardController : UmbracoAuthorizedJsonController
    {
        private readonly DashboardCollection _dashboards;

        public DashboardController(DashboardCollection dashboards)
        {
            _dashboards = dashboards;
        }

        [HttpGet]
        public IEnumerable<Dictionary<string, object>> GetDashboard(string section)
        {
            if (Security.CurrentUser.AllowedSections.Contains(section) == false)
                return Enumerable.Empty<Dictionary<string, object>>();

            return _dashboards
                .Where(x => x.Sections.Contains(section))
                .Select(x => new Dictionary<string, object> { { "alias", x.Alias }, { "view", x.View } })
                .ToList();
        }
    }
}
