/*
 * A controller configuration attribute that installs JsonContentNegotiator, so any controller
 * marked with it answers only in JSON.
 */
using System;
using System.Net.Http.Formatting;
using System.Web.Http.Controllers;

namespace Umbraco.Deploy.Controllers
{
    internal class JsonOnlyConfigurationAttribute : Attribute, IControllerConfiguration
    {
        public virtual void Initialize(HttpControllerSettings controllerSettings, HttpControllerDescriptor controllerDescriptor)
        {
            var jsonFormatter = new JsonMediaTypeFormatter();
            // Replaces the negotiator only in this controller's settings, so other controllers
            // keep normal content negotiation.
            controllerSettings.Services.Replace(typeof (IContentNegotiator), new JsonContentNegotiator(jsonFormatter));
        }
    }
}
