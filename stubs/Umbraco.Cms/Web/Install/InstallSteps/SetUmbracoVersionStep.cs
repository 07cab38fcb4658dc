// Stand-in for the host CMS: the installer's last step, which records the host's version in the site.
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Xml.Linq;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Web.Install.Models;
using Umbraco.Web.Runtime;

namespace Umbraco.Web.Install.InstallSteps
{
    /// <summary>
    /// Writes the host's version to the appSetting <see cref="RuntimeState.ConfigurationStatusKey"/> of the site's
    /// web.config: the application restarts, and runs (no longer at level Upgrade). It is due when the configured
    /// version is not the host's.
    /// </summary>
    public class SetUmbracoVersionStep : InstallSetupStep<object>
    {
        private readonly ILogger _logger;

        public SetUmbracoVersionStep(ILogger logger)
            : base("SetUmbracoVersion", InstallationType.NewInstall | InstallationType.Upgrade, performsAppRestart: true)
        {
            _logger = logger;
        }

        public override Task<InstallSetupResult> ExecuteAsync(object model)
        {
            var path = HostingEnvironment.MapPath("~/web.config");
            var webConfig = XDocument.Load(path);
            var appSettings = webConfig.Root.Element("appSettings") ?? new XElement("appSettings");
            if (appSettings.Parent == null)
                webConfig.Root.Add(appSettings);
            var setting = appSettings.Elements("add").FirstOrDefault(x => (string) x.Attribute("key") == RuntimeState.ConfigurationStatusKey);
            if (setting == null)
                appSettings.Add(setting = new XElement("add", new XAttribute("key", RuntimeState.ConfigurationStatusKey)));
            setting.SetAttributeValue("value", UmbracoVersion.SemanticVersion.ToString());
            webConfig.Save(path);

            _logger.Info<SetUmbracoVersionStep>("The site is set to the host's version {Version}.", UmbracoVersion.SemanticVersion);
            return Task.FromResult<InstallSetupResult>(null);
        }

        public override bool RequiresExecution(object model) => !RuntimeState.IsConfiguredVersionCurrent();
    }
}
