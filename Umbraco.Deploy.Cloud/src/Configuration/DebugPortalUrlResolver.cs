using System;
using System.Configuration;
using Umbraco.Core;

namespace Umbraco.Deploy.Cloud.Configuration
{
    /// <summary>
    /// This is used for DEBUG mode only and will only run in DEBUG mode
    /// </summary>
    public class DebugPortalUrlResolver : IResolvePortalUrl
    {
        /// <summary>
        /// The hostname is ignored, and the result is null when the setting is absent.
        /// </summary>
        public string ResolvePortalUrl(string hostname)
        {
            if (!DeployCloudComposer.IsDebug)
            {
                throw new InvalidOperationException("An instance of DebugPortalUrlResolver cannot run unless in Deploy debug mode");
            }

            return ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.PortalUrl"];
        }
    }
}
