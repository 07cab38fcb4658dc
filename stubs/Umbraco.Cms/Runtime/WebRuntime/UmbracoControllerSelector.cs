// Stand-in for the host CMS: picks the API controller of a route, and has the container create it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Umbraco.Core.Composing;

namespace Umbraco.Web.Runtime
{
    /// <summary>
    /// Selects the controller type that the matched route carries (so that two controllers of the same name in
    /// two areas do not clash).
    /// </summary>
    public class UmbracoControllerSelector : IHttpControllerSelector
    {
        public const string ControllerTypeKey = "Umbraco.ControllerType";

        private readonly HttpConfiguration _configuration;
        private readonly ConcurrentDictionary<Type, HttpControllerDescriptor> _descriptors = new ConcurrentDictionary<Type, HttpControllerDescriptor>();

        public UmbracoControllerSelector(HttpConfiguration configuration) => _configuration = configuration;

        public HttpControllerDescriptor SelectController(HttpRequestMessage request)
        {
            var routeData = request.GetRouteData();
            if (routeData?.Route?.DataTokens == null || !routeData.Route.DataTokens.TryGetValue(ControllerTypeKey, out var value) || !(value is Type type))
                throw new HttpResponseException(HttpStatusCode.NotFound);

            return GetDescriptor(type);
        }

        public IDictionary<string, HttpControllerDescriptor> GetControllerMapping()
            => _configuration.Routes
                .Where(x => x.DataTokens != null && x.DataTokens.ContainsKey(ControllerTypeKey))
                .Select(x => (Type) x.DataTokens[ControllerTypeKey])
                .GroupBy(UmbracoApiRoutes.GetControllerName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => GetDescriptor(x.First()), StringComparer.OrdinalIgnoreCase);

        private HttpControllerDescriptor GetDescriptor(Type type)
            => _descriptors.GetOrAdd(type, t => new HttpControllerDescriptor(_configuration, UmbracoApiRoutes.GetControllerName(t), t));
    }

    /// <summary>
    /// Creates controllers through the container.
    /// </summary>
    public class FactoryControllerActivator : IHttpControllerActivator
    {
        private readonly IFactory _factory;

        public FactoryControllerActivator(IFactory factory) => _factory = factory;

        public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType)
            => (IHttpController) _factory.GetInstance(controllerType);
    }
}
