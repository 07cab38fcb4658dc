/*
 * Loads Deploy settings once, in the static constructor, from the umbraco.deploy/settings
 * configuration section and exposes them through the static Instance. When the section exists, its
 * values are copied into read-only properties, and any timeout of zero is replaced by a default.
 * When the section is absent, a nested class with fixed defaults is used instead. Both
 * constructors are private, so callers read Instance rather than build settings themselves.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Umbraco.Deploy.Configuration
{
    public class DeploySettings : IDeploySettings
    {
        /// <summary>
        /// Path given to ConfigurationManager.GetSection; the section must be registered under this
        /// name in configuration.
        /// </summary>
        private const string SectionName = "umbraco.deploy/settings";
        /// <summary>
        /// Fallback for every timeout, used when a configured timeout is 0 or the section is
        /// missing: 480 seconds, or 8 minutes.
        /// </summary>
        private const int DefaultTimeoutSeconds = 480;

        static DeploySettings()
        {
            // The as-cast gives null both when the section is absent and when it is registered
            // with another type, and either case falls back to DefaultSettings.
            var section = ConfigurationManager.GetSection(SectionName) as DeploySettingsSection;
            if (section != null)
                Instance = new DeploySettings(section);
            else
                Instance = new DefaultSettings();
        }

        public static IDeploySettings Instance { get ; }
        private DeploySettings(DeploySettingsSection section)
        {
            Edition = section.DeploySection.Edition;
            // Unsupported is treated as Cloud, the same edition DefaultSettings reports.
            if (Edition == Edition.Unsupported) Edition = Edition.Cloud;
            Kabum = section.DeploySection.Kabum;
            EnableSignatureCacheReads = section.DeploySection.EnableSignatureCacheReads;
            IgnoreBrokenDependencies = section.DeploySection.IgnoreBrokenDependencies;
            // Zero means unset: a SessionTimeout of 0 yields 480 seconds, while 60 yields 60
            // seconds.
            SessionTimeout = section.DeploySection.SessionTimeout == 0 ? TimeSpan.FromSeconds(DefaultTimeoutSeconds) : TimeSpan.FromSeconds(section.DeploySection.SessionTimeout);
            SourceDeployTimeout = section.DeploySection.SourceDeployTimeout == 0 ? TimeSpan.FromSeconds(DefaultTimeoutSeconds) : TimeSpan.FromSeconds(section.DeploySection.SourceDeployTimeout);
            DatabaseCommandTimeout = section.DeploySection.DatabaseCommandTimeout == 0 ? TimeSpan.FromSeconds(DefaultTimeoutSeconds) : TimeSpan.FromSeconds(section.DeploySection.DatabaseCommandTimeout);

            var entityTypes = section.ExcludedEntityTypeCollection;
            // A null collection gives an empty list; only each element's type string is kept.
            ExcludedEntityTypes = (entityTypes ?? Enumerable.Empty<IExcludedEntityTypeSetting>()).Select(x => x.Type).ToList();

            HttpClientTimeout = section.DeploySection.HttpClientTimeout == 0 ? TimeSpan.FromSeconds(DefaultTimeoutSeconds) : TimeSpan.FromSeconds(section.DeploySection.HttpClientTimeout);

            var relationTypes = section.RelationTypeCollection;
            // The elements themselves are kept as settings, copied into a new list so later reads
            // do not enumerate the configuration collection again.
            RelationTypes = (relationTypes ?? Enumerable.Empty<IRelationTypeSetting>()).ToList();

            var valueConnectors = section.ValueConnectorCollection;
            ValueConnectors = (valueConnectors ?? Enumerable.Empty<IValueConnectorSetting>()).ToList();

            TransferFormsAsContent = section.FormsSection.TransferFormsAsContent;
        }


        /// <inheritdoc/>
        public List<string> ExcludedEntityTypes { get; }

        /// <inheritdoc/>
        public List<IRelationTypeSetting> RelationTypes { get; }

        public List<IValueConnectorSetting> ValueConnectors { get; }

        /// <inheritdoc/>
        public Edition Edition { get; }

        /// <inheritdoc/>
        public string Kabum { get; }

        /// <inheritdoc/>
        public TimeSpan SessionTimeout { get; }

        /// <inheritdoc/>
        public TimeSpan SourceDeployTimeout { get; }

        /// <inheritdoc/>
        public TimeSpan DatabaseCommandTimeout { get; }

        /// <inheritdoc/>
        public TimeSpan HttpClientTimeout { get; }

        /// <inheritdoc/>
        public bool EnableSignatureCacheReads { get; }

        /// <inheritdoc/>
        public bool IgnoreBrokenDependencies { get; }

        // used when the configuration section is missing
        private class DefaultSettings : IDeploySettings
        {
            /// <summary>
            /// With no section: no excluded entity types, relation types or value connectors, Cloud
            /// edition, signature cache reads on, broken dependencies not ignored, Kabum null,
            /// forms transferred as content, and every timeout at 480 seconds.
            /// </summary>
            public List<string> ExcludedEntityTypes { get; } = new List<string>();

            public List<IRelationTypeSetting> RelationTypes { get; } = new List<IRelationTypeSetting>();
            public List<IValueConnectorSetting> ValueConnectors { get; } = new List<IValueConnectorSetting>();
            public Edition Edition { get; } = Edition.Cloud;
            public string Kabum { get; }
            public TimeSpan SessionTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);
            public TimeSpan SourceDeployTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);
            public TimeSpan DatabaseCommandTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);
            public bool EnableSignatureCacheReads { get; } = true;
            public bool IgnoreBrokenDependencies { get; }
            public TimeSpan HttpClientTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);
            public bool TransferFormsAsContent { get; } = true;
        }

        public bool TransferFormsAsContent { get; }
    }
}
