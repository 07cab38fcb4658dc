/*
 * Describes the current environment by matching the Umbraco.Deploy.EnvironmentName app setting
 * against the workspaces in the deploy configuration, and copies the matched workspace's type,
 * name, id and URL. When the setting is missing or blank, the constructor returns early: those
 * properties stay null and the instance is fixed as local. Otherwise IsRunningLocal is worked out
 * on every read, first from the hosting environment's development flag and then from whether the
 * current request is local.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web.Hosting;
using Umbraco.Core;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;
using Umbraco.Web;

namespace Umbraco.Deploy.Environments
{
    public class NameResolvedCurrentEnvironmentInfo : ICurrentEnvironmentInfo
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NameResolvedCurrentEnvironmentInfo(IDeployConfig deployConfig, IHttpContextAccessor httpContextAccessor)
        {
            var configName = ConfigurationManager.AppSettings["Umbraco.Deploy.EnvironmentName"];
            if (configName.IsNullOrWhiteSpace())
            {
                _isLocal = true;
                return;
            }

            // The name match ignores case. An unmatched name throws instead of falling back to
            // local, so a mistyped setting fails at construction.
            var workspace = deployConfig.Workspaces.FirstOrDefault(x => x.Name.InvariantEquals(configName));
            if (workspace == null)
                throw new InvalidOperationException($"The environment name {configName} specified in appSettings does not match any environment name in UmbracoDeploy.config");

            _httpContextAccessor = httpContextAccessor;

            Type = workspace.Type;
            Name = workspace.Name;
            Id = workspace.Id.ToString();
            Uri = new Uri(workspace.Url);
        }

        public string Type { get; }
        public string Name { get; }
        public string Id { get; }
        public Uri Uri { get; private set; }

        /// <summary>
        /// Set only when the setting is blank; once it has a value, IsRunningLocal skips every
        /// other check.
        /// </summary>
        private readonly bool? _isLocal;

        public bool IsRunningLocal
        {
            get
            {
                if (_isLocal.HasValue)
                    return _isLocal.Value;

                if (HostingEnvironment.IsDevelopmentEnvironment)
                    return true;

                // With no current HttpContext or request, such as outside a request, this yields
                // false.
                return _httpContextAccessor.HttpContext?.Request?.IsLocal ?? false;

            }
        }

        public bool IsRunningHosted { get; }

        public void SetUri(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            Uri = uri;
        }
    }
}
