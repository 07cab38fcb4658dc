// Stand-in for the host CMS: base of the MVC controllers that serve the site's pages and forms.
using System.Web.Mvc;

namespace Umbraco.Web.Mvc
{
    /// <summary>
    /// Base of the MVC controllers of the site (routed under <c>{umbraco}/Surface/...</c>, or under
    /// their plugin area).
    /// </summary>
    public abstract class SurfaceController : Controller
    {
    }
}
