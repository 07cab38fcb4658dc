using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using Umbraco.Web;
using Umbraco.Web.Composing;

namespace Umbraco.Deploy.UI.Security
{
    /// <summary>
    /// Allows Web API calls only from a local request to a site whose content cache holds no
    /// content.
    /// </summary>
    public class NoContentLocalRequestAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            //Only a local request on a site without any content is authorized

            if (!actionContext.Request.IsLocal())
                return false;
            // Once any content exists, even local requests are refused.
            if (Current.UmbracoContext.ContentCache.HasContent())
                return false;

            return true;
        }
    }
}
