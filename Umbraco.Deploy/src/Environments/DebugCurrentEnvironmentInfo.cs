/*
 * Reports the current environment's identity and hosting mode from application settings, with a
 * Uri that callers set after construction.
 */
using System;
using System.Configuration;

namespace Umbraco.Deploy.Environments
{
    public class DebugCurrentEnvironmentInfo : ICurrentEnvironmentInfo
    {
        public static string DeployCloudConstants { get; private set; }
        public bool IsRunningLocal => !IsRunningHosted;
        public string Type => string.Empty;
        public Uri Uri { get; set; }

        public DebugCurrentEnvironmentInfo()
        {
        }

        public void SetUri(Uri uri)
        {
            Uri = uri;
        }

        /// <summary>
        /// Guid.Parse throws if this setting is missing or not a GUID, so construction fails;
        /// otherwise the Id is the GUID in lowercase hyphenated form.
        /// </summary>
        public string Id { get; } = Guid.Parse(ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.EnvironmentId"]).ToString();
        /// <summary>
        /// Either setting counts, but only the exact string "true" matches, so "True" gives false
        /// and makes IsRunningLocal true.
        /// </summary>
        public bool IsRunningHosted { get; } = ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.IsRunningOnCloud"] == "true"
                || ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.IsRunningHosted"] == "true";
        public string Name { get; } = ConfigurationManager.AppSettings["Umbraco.Deploy.Debug.EnvironmentName"];
    }
}
