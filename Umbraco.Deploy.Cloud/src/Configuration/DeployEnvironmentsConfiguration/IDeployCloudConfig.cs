/*
 * Read-only Deploy Cloud environment settings, adding identity, display, URL, upstream and
 * live-editing values to the base deploy config.
 */
using System;
using Umbraco.Deploy.Configuration.DeployEnvironmentsConfiguration;

namespace Umbraco.Deploy.Cloud.Configuration.DeployEnvironmentsConfiguration
{
    public interface IDeployCloudConfig : IDeployConfig
    {
        bool LiveEditingEnabled { get; }

        Guid Id { get; }

        string Alias { get; }

        string Name { get; }

        string Color { get; }

        string Type { get; }

        string Url { get; }

        string Upstream { get; }

        /// <summary>
        /// Held as a string rather than a parsed date.
        /// </summary>
        string TrialExpireDate { get; }
    }
}
