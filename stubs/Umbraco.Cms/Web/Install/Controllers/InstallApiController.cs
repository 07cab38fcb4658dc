// Stand-in for the host CMS: the installer's API controller (its log source).
namespace Umbraco.Web.Install.Controllers
{
    /// <summary>
    /// The host's installer API. The stand-in host runs no installer of its own, so nothing routes
    /// to it; the type names the source of the installer's log entries.
    /// </summary>
    public sealed class InstallApiController
    {
        private InstallApiController()
        { }
    }
}
