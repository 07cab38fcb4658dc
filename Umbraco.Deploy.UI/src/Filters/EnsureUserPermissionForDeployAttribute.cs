/*
 * An action filter that checks the current back-office user against one permission letter through
 * DeployPermissionsHelper before the action runs. A Denied result aborts with the user-no-access
 * response, and a NotFound result aborts with 404. AllowMultiple lets several instances stack on
 * one action, each checking its own letter, and every one of them must pass. A null current user
 * makes the helper throw.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Umbraco.Deploy.UI.Security;
using Umbraco.Web.Composing;
using Umbraco.Web.WebApi;

namespace Umbraco.Deploy.UI.Filters
{
    public class EnsureUserPermissionForDeployAttribute : ActionFilterAttribute
    {
        private readonly char _permissionToCheck;

        public override bool AllowMultiple => true;

        public EnsureUserPermissionForDeployAttribute(char permissionToCheck)
        {
            _permissionToCheck = permissionToCheck;
        }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var permissionResult = DeployPermissionsHelper.CheckPermissions(Current.UmbracoContext.Security.CurrentUser, _permissionToCheck);
            if (permissionResult == DeployPermissionsHelper.DeployAccess.NotFound)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            if (permissionResult == DeployPermissionsHelper.DeployAccess.Denied)
            {
                throw new HttpResponseException(actionContext.Request.CreateUserNoAccessResponse());
            }

            base.OnActionExecuting(actionContext);
        }
    }
}
