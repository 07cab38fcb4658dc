using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Umbraco.Deploy.Cloud.Installations
{
    /// <summary>
    /// Any actions that have this filter attribute applied will only be authorized for requests from a UCD side service
    /// </summary>
    internal class AuthorizePackageInstallAttribute : AuthorizeServiceWorkAttribute
    {
    }
}
