// Stand-in for the host CMS: the host's default dashboard of the content section.
using Umbraco.Core.Composing;
using Umbraco.Core.Dashboards;

namespace Umbraco.Web.Dashboards
{
    /// <summary>
    /// The host's default dashboard of the content section (a plugin may remove it).
    /// </summary>
    [Weight(10)]
    public class ContentDashboard : IDashboard
    {
        public string Alias => "contentIntro";

        public string[] Sections => new[] { "content" };

        public string View => "views/dashboard/default/contentintro.html";

        public IAccessRule[] AccessRules => new IAccessRule[0];
    }
}
