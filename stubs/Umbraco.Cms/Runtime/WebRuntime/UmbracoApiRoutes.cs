// Stand-in for the host CMS: the routes of the API controllers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Gives each API controller its route, by the host's conventions:
    /// a controller with a plugin area is at <c>{umbraco}/{area}/{controller}/{action}</c>, or at
    /// <c>{umbraco}/backoffice/{area}/{controller}/{action}</c> when it is marked as back-office; an authorized
    /// (back-office) controller without an area is at <c>{umbraco}/backoffice/api/{controller}/{action}</c>; any
    /// other API controller is at <c>{umbraco}/api/{controller}/{action}</c>.
    /// </summary>
    public static class UmbracoApiRoutes
    {
        // the base classes and attributes of the host's controllers, by name
        private static readonly string[] AuthorizedBaseTypes = { "UmbracoAuthorizedApiController", "UmbracoAuthorizedJsonController", "TreeControllerBase" };
        private const string ApiBaseType = "UmbracoApiController";
        private const string PluginControllerAttribute = "PluginControllerAttribute";
        private const string IsBackOfficeAttribute = "IsBackOfficeAttribute";

        /// <summary>
        /// The first segment of the CMS's paths (the back-office area), without slashes.
        /// </summary>
        public static string UmbracoArea { get; set; } = "umbraco";

        /// <summary>
        /// Tells whether a type is an API controller that gets a route.
        /// </summary>
        public static bool IsRoutedController(Type type)
            => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters
               && typeof(IHttpController).IsAssignableFrom(type)
               && type.Name.EndsWith("Controller", StringComparison.Ordinal)
               && BaseTypes(type).Any(x => x.Name == ApiBaseType || AuthorizedBaseTypes.Contains(x.Name));

        /// <summary>
        /// Gets the controller's name in its route: the type name without "Controller".
        /// </summary>
        public static string GetControllerName(Type controllerType)
            => controllerType.Name.Substring(0, controllerType.Name.Length - "Controller".Length);

        /// <summary>
        /// Gets the path of a controller, without the action and without slashes at either end, e.g.
        /// <c>umbraco/backoffice/Deploy/Environment</c>.
        /// </summary>
        public static string GetControllerPath(Type controllerType)
            => GetRoutePrefix(controllerType) + "/" + GetControllerName(controllerType);

        private static string GetRoutePrefix(Type controllerType)
        {
            var pluginAttribute = controllerType.GetCustomAttributes(true).FirstOrDefault(x => x.GetType().Name == PluginControllerAttribute);
            var area = (string) pluginAttribute?.GetType().GetProperty("AreaName")?.GetValue(pluginAttribute);
            var isBackOffice = controllerType.GetCustomAttributes(true).Any(x => x.GetType().Name == IsBackOfficeAttribute);

            if (!string.IsNullOrEmpty(area))
                return isBackOffice ? $"{UmbracoArea}/backoffice/{area}" : $"{UmbracoArea}/{area}";

            return BaseTypes(controllerType).Any(x => AuthorizedBaseTypes.Contains(x.Name))
                ? $"{UmbracoArea}/backoffice/api"
                : $"{UmbracoArea}/api";
        }

        /// <summary>
        /// Maps one route for each controller; the route carries the controller's type.
        /// </summary>
        public static void MapRoutes(HttpConfiguration configuration, IEnumerable<Type> controllerTypes)
        {
            foreach (var type in controllerTypes)
            {
                var route = configuration.Routes.CreateRoute(
                    GetControllerPath(type) + "/{action}/{id}",
                    new Dictionary<string, object> { { "controller", GetControllerName(type) }, { "id", RouteParameter.Optional } },
                    null,
                    new Dictionary<string, object> { { UmbracoControllerSelector.ControllerTypeKey, type } });
                configuration.Routes.Add(type.FullName, route);
            }
        }

        private static IEnumerable<Type> BaseTypes(Type type)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
                yield return t;
        }
    }
}
