/*
 * Turns the 'umbraco.deploy/settings' configuration section into an IDeploySettings object with
 * get-only values. When that section is absent, it supplies built-in defaults instead. Get is the
 * entry point: it looks up the section and either copies every value out of it through the private
 * constructor or returns a DefaultSettings instance. The constructor swaps zero timeouts for
 * fallback values and missing collections for empty lists, so callers need no zero or null checks.
 * DefaultSettings keeps its own copies of the defaults, separate from the constructor's fallbacks
 * and the elements' attribute defaults.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    public class DeploySettings : IDeploySettings
    {
        /// <summary>
        /// Name passed to ConfigurationManager.GetSection; the section must be declared under this
        /// exact group/name path, or Get falls back to DefaultSettings.
        /// </summary>
        private const string SectionName = "umbraco.deploy/settings";
        /// <summary>
        /// Fallback in seconds for the session, source deploy, database command and HTTP client
        /// timeouts when one is configured as 0 or the section is absent; 1200 s is 20 minutes.
        /// </summary>
        private const int DefaultTimeoutSeconds = 1200;
        /// <summary>
        /// Fallback used only for DiskOperationsTimeout: 300 s, i.e. 5 minutes.
        /// </summary>
        private const int DefaultDiskOperationsTimeoutSeconds = 300;

        /// <summary>
        /// Starting value of NumberOfSignaturesToUseAllRelationCache in DefaultSettings; the
        /// constructor copies whatever the deploy element supplies.
        /// </summary>
        internal const int DefaultNumberOfSignaturesToUseAllRelationCache = 100;

        /// <summary>
        /// Reads DeploySection, FormsSection, DictionarySection, MembersSection and ContentSection
        /// without null checks, and copies each value once into the get-only properties.
        /// </summary>
        private DeploySettings(DeploySettingsSection section)
        {
            Edition = section.DeploySection.Edition;
            Kabum = section.DeploySection.Kabum;
            EnableSignatureCacheReads = section.DeploySection.EnableSignatureCacheReads;
            IgnoreBrokenDependencies = section.DeploySection.IgnoreBrokenDependencies;
            IgnoreBrokenDependenciesBehavior = section.DeploySection.IgnoreBrokenDependenciesBehavior;
            ExportMemberGroups = section.DeploySection.ExportMemberGroups;
            // Zero means unset: sessionTimeout = 0 gives 1200 s, while sessionTimeout = 60 gives
            // 60 s. The same rule applies to the next two timeouts.
            SessionTimeout = section.DeploySection.SessionTimeout == 0
                ? TimeSpan.FromSeconds(DefaultTimeoutSeconds)
                : TimeSpan.FromSeconds(section.DeploySection.SessionTimeout);
            SourceDeployTimeout = section.DeploySection.SourceDeployTimeout == 0
                ? TimeSpan.FromSeconds(DefaultTimeoutSeconds)
                : TimeSpan.FromSeconds(section.DeploySection.SourceDeployTimeout);
            DatabaseCommandTimeout = section.DeploySection.DatabaseCommandTimeout == 0
                ? TimeSpan.FromSeconds(DefaultTimeoutSeconds)
                : TimeSpan.FromSeconds(section.DeploySection.DatabaseCommandTimeout);

            // A null collection becomes an empty list, and each entry contributes only its type
            // string.
            var excludedEntityTypeSettings = section.ExcludedEntityTypeCollection;
            ExcludedEntityTypes = (excludedEntityTypeSettings ?? Enumerable.Empty<IExcludedEntityTypeSetting>())
                .Select(x => x.Type)
                .ToList();

            // Same zero-means-default rule: httpClientTimeout = 0 gives 1200 s.
            HttpClientTimeout = section.DeploySection.HttpClientTimeout == 0
                ? TimeSpan.FromSeconds(DefaultTimeoutSeconds)
                : TimeSpan.FromSeconds(section.DeploySection.HttpClientTimeout);

            // Uses the 300-second fallback rather than 1200, unlike every other timeout here;
            // diskOperationsTimeout = 0 gives 300 s.
            DiskOperationsTimeout  = section.DeploySection.DiskOperationsTimeout == 0
                ? TimeSpan.FromSeconds(DefaultDiskOperationsTimeoutSeconds)
                : TimeSpan.FromSeconds(section.DeploySection.DiskOperationsTimeout);

            // Keeps the configuration element objects themselves as IRelationTypeSetting entries;
            // a missing collection yields an empty list.
            var relationTypeSettings = section.RelationTypeCollection;
            RelationTypes = (relationTypeSettings ?? Enumerable.Empty<IRelationTypeSetting>()).ToList();

            var valueConnectorSettings = section.ValueConnectorCollection;
            ValueConnectors = (valueConnectorSettings ?? Enumerable.Empty<IValueConnectorSetting>()).ToList();

            // These values come from their own child elements, so each attribute's declared
            // default applies when that attribute is omitted.
            TransferFormsAsContent = section.FormsSection.TransferFormsAsContent;
            AllowFormsSelectForPartialRestore = section.FormsSection.AllowFormsSelectForPartialRestore;
            TransferDictionaryAsContent = section.DictionarySection.TransferDictionaryAsContent;

            AllowMembersDeploymentOperations = section.MembersSection.AllowMembersDeploymentOperations;
            TransferMemberGroupsAsContent = section.MembersSection.TransferMemberGroupsAsContent;
            AllowDomainsDeploymentOperations = section.ContentSection.AllowDomainsDeploymentOperations;
            ReloadMemoryCacheFollowingDiskReadOperation = section.DeploySection.ReloadMemoryCacheFollowingDiskReadOperation;
            UseDatabaseTransferQueue = section.DeploySection.UseDatabaseTransferQueue;
            // Copied as-is, without the zero-to-default substitution applied to the timeouts.
            SourceDeployBatchSize = section.DeploySection.SourceDeployBatchSize;
            MediaFileChecksumCalculationMethod = section.DeploySection.MediaFileChecksumCalculationMethod;
            NumberOfSignaturesToUseAllRelationCache = section.DeploySection.NumberOfSignaturesToUseAllRelationCache;
            ContinueOnMediaFilePathTooLongException = section.DeploySection.ContinueOnMediaFilePathTooLongException;

        }

        /// <summary>
        /// Builds a new instance on every call. If the section is undeclared or not a
        /// DeploySettingsSection, the 'as' cast yields null and DefaultSettings is returned instead
        /// of throwing.
        /// </summary>
        public static IDeploySettings Get()
        {
            var section = ConfigurationManager.GetSection(SectionName) as DeploySettingsSection;
            return section != null
                ? (IDeploySettings)new DeploySettings(section)
                : new DefaultSettings();
        }

        public List<string> ExcludedEntityTypes { get; }

        public List<IRelationTypeSetting> RelationTypes { get; }

        public List<IValueConnectorSetting> ValueConnectors { get; }

        #region IDeploySettings

        public Edition Edition { get; }

        public string Kabum { get; }

        public TimeSpan SessionTimeout { get; }

        public TimeSpan SourceDeployTimeout { get; }

        public TimeSpan DatabaseCommandTimeout { get; }

        public TimeSpan HttpClientTimeout { get; }

        public TimeSpan DiskOperationsTimeout { get; }

        public bool EnableSignatureCacheReads { get; }

        public bool IgnoreBrokenDependencies { get; }

        public IgnoreBrokenDependenciesBehavior IgnoreBrokenDependenciesBehavior { get; }

        public bool TransferFormsAsContent { get; }

        public bool AllowFormsSelectForPartialRestore { get; }

        public bool TransferDictionaryAsContent { get; }

        public bool TransferMemberGroupsAsContent { get; }

        public bool ExportMemberGroups { get; }

        public MembersDeploymentOperations AllowMembersDeploymentOperations { get; }

        public DomainsDeploymentOperations AllowDomainsDeploymentOperations { get; }

        public bool ReloadMemoryCacheFollowingDiskReadOperation { get; }

        public bool UseDatabaseTransferQueue { get; }

        public int? SourceDeployBatchSize { get; }

        public MediaFileChecksumCalculationMethod MediaFileChecksumCalculationMethod { get; }

        public int NumberOfSignaturesToUseAllRelationCache { get; }

        public bool ContinueOnMediaFilePathTooLongException { get; }

        #endregion

        /// <summary>
        /// Used when the configuration section is absent. Timeouts are 1200 s, except disk
        /// operations at 300 s. EnableSignatureCacheReads, TransferFormsAsContent,
        /// AllowFormsSelectForPartialRestore, ExportMemberGroups and UseDatabaseTransferQueue are
        /// true, and IgnoreBrokenDependenciesBehavior is All. The lists are empty, and the
        /// remaining flags, enums and nullable values keep their type defaults.
        /// </summary>
        private class DefaultSettings : IDeploySettings
        {

            public List<string> ExcludedEntityTypes { get; } = new List<string>();

            public List<IRelationTypeSetting> RelationTypes { get; } = new List<IRelationTypeSetting>();

            public List<IValueConnectorSetting> ValueConnectors { get; } = new List<IValueConnectorSetting>();

            /// <summary>
            /// Left at the enum's default (zero) value.
            /// </summary>
            public Edition Edition { get; }

            public string Kabum { get; }

            public TimeSpan SessionTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);

            public TimeSpan SourceDeployTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);

            public TimeSpan DatabaseCommandTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);

            public bool EnableSignatureCacheReads { get; } = true;

            public bool IgnoreBrokenDependencies { get; }

            public IgnoreBrokenDependenciesBehavior IgnoreBrokenDependenciesBehavior { get; } = IgnoreBrokenDependenciesBehavior.All;

            public bool TransferFormsAsContent { get; } = true;

            public bool AllowFormsSelectForPartialRestore { get; } = true;

            public bool TransferDictionaryAsContent { get; }

            public TimeSpan HttpClientTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeoutSeconds);

            public TimeSpan DiskOperationsTimeout { get; } = TimeSpan.FromSeconds(DefaultDiskOperationsTimeoutSeconds);

            public bool TransferMemberGroupsAsContent { get; }

            public bool ExportMemberGroups { get; } = true;

            public MembersDeploymentOperations AllowMembersDeploymentOperations { get; }

            public DomainsDeploymentOperations AllowDomainsDeploymentOperations { get; }

            public bool ReloadMemoryCacheFollowingDiskReadOperation { get; }

            public bool UseDatabaseTransferQueue { get; } = true;

            public int? SourceDeployBatchSize { get; }

            public MediaFileChecksumCalculationMethod MediaFileChecksumCalculationMethod { get; set; }

            /// <summary>
            /// Starts at DefaultNumberOfSignaturesToUseAllRelationCache, i.e. 100.
            /// </summary>
            public int NumberOfSignaturesToUseAllRelationCache { get; set; } = DefaultNumberOfSignaturesToUseAllRelationCache;

            public bool ContinueOnMediaFilePathTooLongException { get; set; }
        }
    }
}
