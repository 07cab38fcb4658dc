// Stand-in for the host CMS: base of the back-office API controllers.
namespace Umbraco.Web.WebApi
{
    /// <summary>
    /// Base of the API controllers that only signed-in back-office users may call; routed under
    /// <c>{umbraco}/backoffice/...</c>.
    /// </summary>
    [UmbracoAuthorize]
    public abstract class UmbracoAuthorizedApiController : UmbracoApiController
    {
    }
}
