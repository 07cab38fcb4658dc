// Stand-in for the host CMS: the settings of the host, read from the site's appSettings.
using System.Configuration;

namespace Umbraco.Core.Configuration.UmbracoSettings
{
    /// <summary>
    /// The settings of the host.
    /// </summary>
    public interface IUmbracoSettingsSection
    {
        ISecuritySection Security { get; }

        IWebRoutingSection WebRouting { get; }
    }

    /// <summary>
    /// The security settings of the host.
    /// </summary>
    public interface ISecuritySection
    {
    }

    /// <summary>
    /// The routing settings of the host.
    /// </summary>
    public interface IWebRoutingSection
    {
        /// <summary>
        /// Gets a value indicating whether the host does not track the urls of moved or renamed content.
        /// </summary>
        bool DisableRedirectUrlTracking { get; }
    }

    /// <summary>
    /// Settings read from the appSettings (<c>Umbraco.Core.DisableRedirectUrlTracking</c>, default false).
    /// </summary>
    public class UmbracoSettingsSection : IUmbracoSettingsSection
    {
        public ISecuritySection Security { get; } = new SecuritySection();

        public IWebRoutingSection WebRouting { get; } = new WebRoutingSection();

        private class SecuritySection : ISecuritySection
        {
        }

        private class WebRoutingSection : IWebRoutingSection
        {
            public bool DisableRedirectUrlTracking
                => bool.TryParse(ConfigurationManager.AppSettings["Umbraco.Core.DisableRedirectUrlTracking"], out var value) && value;
        }
    }
}
