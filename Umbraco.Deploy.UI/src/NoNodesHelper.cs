/*
 * Builds an inline script block that creates a global Umbraco.Sys.ServerVariables object holding
 * only the deploy NoNodes API base URL and the deploy client configuration.
 */
using System.Web.Mvc;
using System.Web.Routing;
using Newtonsoft.Json;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Deploy.Configuration.UI;
using Umbraco.Deploy.UI.Controllers;
using Umbraco.Web;

namespace Umbraco.Deploy.UI
{
    public class NoNodesHelper
    {
        public static string ServerVariables(RequestContext requestContext)
        {
            UrlHelper urlHelper = new UrlHelper(requestContext);

            var deployNoNodesBaseUrl = urlHelper.GetUmbracoApiServiceBaseUrl<NoNodesController>(controller => controller.Restore(null));

            // This is resolved through the static Current.Factory, so composition must have
            // completed before this method is called.
            var deployClientConfigurationInfoFactory = Current.Factory.GetInstance<IClientConfigurationInfoFactory>();
            // The configuration is serialized to JSON so it can be embedded directly as the value
            // of "deploy".
            var deployConfig = JsonConvert.SerializeObject(deployClientConfigurationInfoFactory.GetConfigurationInfo().ToDictionary());

            return "<script type=\"text/javascript\">\r\n" +
                    "var Umbraco = {};\r\n" +
                    "Umbraco.Sys = {};\r\n" +
                    "Umbraco.Sys.ServerVariables = {\r\n" +
                    "    \"umbracoUrls\": {\r\n" +
                    "        \"deployNoNodesBaseUrl\": \"" + deployNoNodesBaseUrl + "\"\r\n        },\r\n" +
                    "    \"deploy\":\r\n" +
                    "        " + deployConfig + "};\r\n" +
                    "</script>";
        }
    }
}
