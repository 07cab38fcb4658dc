// Stand-in for the host CMS: lets through only back-office users with access to given sections.
using System.Linq;
using System.Web.Http;
using System.Web.Http.Controllers;
using Umbraco.Web.Security;

namespace Umbraco.Web.WebApi.Filters
{
    /// <summary>
    /// Authorizes a request only when it is signed in as a back-office user who has access to at
    /// least one of the given sections (applications); other requests get 401.
    /// </summary>
    public sealed class UmbracoApplicationAuthorizeAttribute : AuthorizeAttribute
    {
        private readonly string[] _appNames;

        public UmbracoApplicationAuthorizeAttribute(params string[] appName)
        {
            _appNames = appName ?? new string[0];
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            var user = BackOfficeSecurity.Get(actionContext.Request).CurrentUser;
            return user != null && user.AllowedSections.Any(x => _appNames.Contains(x));
        }
    }
}
