/*
 * Before each Web API action runs, throws an InvalidOperationException wrapping the exception the
 * controller stored in CtorEx.
 */
using System;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Umbraco.Deploy.Mvc
{
    internal class AssertCtorExAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            base.OnActionExecuting(actionContext);

            var controller = actionContext.ControllerContext.Controller as ICtorExController;
            // Controllers that are not ICtorExController, or whose CtorEx is null, run normally.
            if (controller?.CtorEx == null) return;

            throw new InvalidOperationException("Could not initialize the controller (see inner exception).", controller.CtorEx);
        }
    }
}
