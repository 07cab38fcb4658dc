/*
 * Exposes deploy settings as typed, read-only properties of a configuration element. Each property
 * reads its attribute through the base indexer, using the same name its ConfigurationProperty
 * attribute declares, and casts the result to the property's type, so the two name strings must
 * stay identical. When an attribute is absent, the DefaultValue given in its ConfigurationProperty
 * attribute is what the indexer returns.
 */
using System.ComponentModel;
using System.Configuration;

namespace Umbraco.Deploy.Configuration.DeployConfiguration
{
    // ReSharper disable once InconsistentNaming
    internal class DeployElement : ConfigurationElement
    {
        /// <summary>
        /// The attribute text becomes an Edition through the converter named in TypeConverter,
        /// because the configuration system picks up that converter instead of its default one.
        /// </summary>
        [ConfigurationProperty("edition")]
        [TypeConverter(typeof(CaseInsensitiveEnumConverter<Edition>))]
        public Edition Edition => (Edition)this["edition"];

        [ConfigurationProperty("kabum")]
        public string Kabum => (string)this["kabum"];

        /// <summary>
        /// Zero is the default for all of these timeouts; how zero is interpreted is decided by the
        /// consumers.
        /// </summary>
        [ConfigurationProperty("sessionTimeout", DefaultValue = 0)]
        public int SessionTimeout => (int)this["sessionTimeout"];

        [ConfigurationProperty("sourceDeployTimeout", DefaultValue = 0)]
        public int SourceDeployTimeout => (int)this["sourceDeployTimeout"];

        [ConfigurationProperty("databaseCommandTimeout", DefaultValue = 0)]
        public int DatabaseCommandTimeout => (int)this["databaseCommandTimeout"];

        [ConfigurationProperty("httpClientTimeout", DefaultValue = 0)]
        public int HttpClientTimeout => (int)this["httpClientTimeout"];

        [ConfigurationProperty("diskOperationsTimeout", DefaultValue = 0)]
        public int DiskOperationsTimeout => (int)this["diskOperationsTimeout"];

        /// <summary>
        /// Defaults to true, so signature cache reads stay on unless the attribute is explicitly
        /// set to false.
        /// </summary>
        [ConfigurationProperty("enableSignatureCacheReads", DefaultValue = true)]
        public bool EnableSignatureCacheReads => (bool)this["enableSignatureCacheReads"];

        /// <summary>
        /// Defaults to false, unlike the signature-cache, member-group and transfer-queue flags,
        /// which default to true.
        /// </summary>
        [ConfigurationProperty("ignoreBrokenDependencies", DefaultValue = false)]
        public bool IgnoreBrokenDependencies => (bool)this["ignoreBrokenDependencies"];

        /// <summary>
        /// The behavior defaults to All, but it has effect only when ignoreBrokenDependencies is
        /// true.
        /// </summary>
        [ConfigurationProperty("ignoreBrokenDependenciesBehavior", DefaultValue = IgnoreBrokenDependenciesBehavior.All)]
        public IgnoreBrokenDependenciesBehavior IgnoreBrokenDependenciesBehavior => (IgnoreBrokenDependenciesBehavior)this["ignoreBrokenDependenciesBehavior"];

        [ConfigurationProperty("exportMemberGroups", DefaultValue = true)]
        public bool ExportMemberGroups => (bool)this["exportMemberGroups"];

        [ConfigurationProperty("reloadMemoryCacheFollowingDiskReadOperation", DefaultValue = false)]
        public bool ReloadMemoryCacheFollowingDiskReadOperation => (bool)this["reloadMemoryCacheFollowingDiskReadOperation"];

        /// <summary>
        /// Defaults to true, so the database transfer queue is used unless the attribute is
        /// explicitly set to false.
        /// </summary>
        [ConfigurationProperty("useDatabaseTransferQueue", DefaultValue = true)]
        public bool UseDatabaseTransferQueue => (bool)this["useDatabaseTransferQueue"];

        /// <summary>
        /// A null batch size means no batch size was configured.
        /// </summary>
        [ConfigurationProperty("sourceDeployBatchSize", DefaultValue = null)]
        public int? SourceDeployBatchSize => (int?)this["sourceDeployBatchSize"];

        /// <summary>
        /// When no attribute is given, the checksum method is PartialFileContents.
        /// </summary>
        [ConfigurationProperty("mediaFileChecksumCalculationMethod", DefaultValue = MediaFileChecksumCalculationMethod.PartialFileContents)]
        public MediaFileChecksumCalculationMethod MediaFileChecksumCalculationMethod => (MediaFileChecksumCalculationMethod)this["mediaFileChecksumCalculationMethod"];

        /// <summary>
        /// The default is read from a constant on DeploySettings rather than written as a literal
        /// here, so both places share one value.
        /// </summary>
        [ConfigurationProperty("numberOfSignaturesToUseAllRelationCache", DefaultValue = DeploySettings.DefaultNumberOfSignaturesToUseAllRelationCache)]
        public int NumberOfSignaturesToUseAllRelationCache => (int)this["numberOfSignaturesToUseAllRelationCache"];

        /// <summary>
        /// Defaults to false when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("continueOnMediaFilePathTooLongException", DefaultValue = false)]
        public bool ContinueOnMediaFilePathTooLongException => (bool)this["continueOnMediaFilePathTooLongException"];
    }
}
