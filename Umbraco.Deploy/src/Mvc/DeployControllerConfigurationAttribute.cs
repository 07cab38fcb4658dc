/*
 * Adjusts the JSON formatter of each controller it marks. It adds converters for artifacts, Udis,
 * semantic versions and exceptions, and installs a DeployContractResolver.
 */
using System;
using System.Web.Http.Controllers;
using Umbraco.Deploy.Serialization;
using Umbraco.Core.Serialization;

namespace Umbraco.Deploy.Mvc
{
    internal class DeployControllerConfigurationAttribute : Attribute, IControllerConfiguration
    {
        public void Initialize(HttpControllerSettings controllerSettings, HttpControllerDescriptor controllerDescriptor)
        {
            var formatter = controllerSettings.Formatters.JsonFormatter;

            formatter.SerializerSettings.Converters.Add(new ArtifactJsonConverter());
            formatter.SerializerSettings.Converters.Add(new UdiJsonConverter());

            formatter.SerializerSettings.Converters.Add(new SemVersionJsonConverter());
            formatter.SerializerSettings.Converters.Add(new ExceptionJsonConverter());

            // This assignment replaces any contract resolver set earlier rather than combining
            // with it.
            formatter.SerializerSettings.ContractResolver = new DeployContractResolver(false);
        }
    }
}
