// Stand-in for the host CMS: base of the back-office editors' JSON controllers.
using Umbraco.Web.WebApi;

namespace Umbraco.Web.Editors
{
    /// <summary>
    /// Base of the back-office controllers that answer the editors in JSON; only signed-in
    /// back-office users may call them.
    /// </summary>
    public abstract class UmbracoAuthorizedJsonController : UmbracoAuthorizedApiController
    {
    }
}
