// Stand-in for the host CMS: hands a request of the host to the site's surface controllers (MVC) and lets them
// answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Async;
using System.Web.Routing;
using Umbraco.Core.Composing;
using Umbraco.Web.Mvc;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Routes the surface controllers by the host's conventions: a controller with a plugin area is at
    /// <c>{umbraco}/{area}/{controller}/{action}</c>, any other at <c>{umbraco}/Surface/{controller}/{action}</c>.
    /// The controllers are built by the container, within a scope of the request, and run on the request's thread.
    /// </summary>
    public class SurfaceDispatcher
    {
        private readonly IFactory _factory;
        private readonly Dictionary<string, Type> _controllers;

        public SurfaceDispatcher(IFactory factory, IEnumerable<Type> controllerTypes)
        {
            _factory = factory;
            _controllers = controllerTypes.ToDictionary(GetControllerPath, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tells whether a type is a surface controller that gets a route.
        /// </summary>
        public static bool IsSurfaceController(Type type)
            => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters
               && typeof(SurfaceController).IsAssignableFrom(type)
               && type.Name.EndsWith("Controller", StringComparison.Ordinal);

        /// <summary>
        /// Gets the path of a controller, without the action and without slashes at either end, e.g.
        /// <c>umbraco/UmbracoCloud/AutoSignIn</c>.
        /// </summary>
        public static string GetControllerPath(Type controllerType)
            => $"{UmbracoApiRoutes.UmbracoArea}/{GetArea(controllerType) ?? "Surface"}/{UmbracoApiRoutes.GetControllerName(controllerType)}";

        /// <summary>
        /// Answers the request if it is for an action of a surface controller; returns false otherwise.
        /// </summary>
        public bool TryDispatch(HttpContext httpContext)
        {
            var path = httpContext.Request.AppRelativeCurrentExecutionFilePath?.TrimStart('~').Trim('/');
            var split = path?.LastIndexOf('/') ?? -1;
            if (split <= 0 || !_controllers.TryGetValue(path.Substring(0, split), out var controllerType))
                return false;

            var routeData = new RouteData();
            routeData.Values["controller"] = UmbracoApiRoutes.GetControllerName(controllerType);
            routeData.Values["action"] = path.Substring(split + 1);
            var area = GetArea(controllerType);
            if (area != null)
                routeData.DataTokens["area"] = area;
            var requestContext = new RequestContext(new HttpContextWrapper(httpContext), routeData);

            using (_factory.BeginScope())
            {
                var controller = (IAsyncController) _factory.GetInstance(controllerType);
                try
                {
                    ApiDispatcher.RunOnThisThread(() => Task.Factory
                        .FromAsync((callback, state) => controller.BeginExecute(requestContext, callback, state), controller.EndExecute, null)
                        .ContinueWith(t => { t.GetAwaiter().GetResult(); return true; }, TaskContinuationOptions.ExecuteSynchronously));
                }
                finally
                {
                    (controller as IDisposable)?.Dispose();
                }
            }

            return true;
        }

        private static string GetArea(Type controllerType)
            => ((PluginControllerAttribute) Attribute.GetCustomAttribute(controllerType, typeof(PluginControllerAttribute)))?.AreaName;
    }
}
