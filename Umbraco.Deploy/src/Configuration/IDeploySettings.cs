using System;
using System.Collections.Generic;
using System.Globalization;

namespace Umbraco.Deploy.Configuration
{
    /// <summary>
    /// Numeric values are explicit and spaced apart, so persisted or configured values keep their
    /// meaning if members are inserted between them.
    /// </summary>
    public enum Edition
    {
        Default = 0,
        BackOfficeOnly = 10
    }

    /// <summary>
    /// Defines Umbraco.Deploy configuration options (in the configuration file settings).
    /// </summary>
    public interface IDeploySettings
    {
        /// <summary>
        /// Numeric values of this setting are those of Edition, where zero is Default.
        /// </summary>
        Edition Edition { get; }
        /// <summary>
        /// Returned as it stands.
        /// </summary>
        string Kabum { get; }
        /// <summary>
        /// Bound on how long an environment session may live.
        /// </summary>
        TimeSpan SessionTimeout { get; }
        /// <summary>
        /// Bound on how long a source deploy may run.
        /// </summary>
        TimeSpan SourceDeployTimeout { get; }
        /// <summary>
        /// When false, signatures are not read from the signature cache.
        /// </summary>
        bool EnableSignatureCacheReads { get; }
        /// <summary>
        /// Timeout applied to database commands issued for deploy work.
        /// </summary>
        TimeSpan DatabaseCommandTimeout { get; }
        /// <summary>
        /// Timeout for HTTP calls between environments.
        /// </summary>
        TimeSpan HttpClientTimeout { get; }
        /// <summary>
        /// Timeout for disk read and write operations.
        /// </summary>
        TimeSpan DiskOperationsTimeout { get; }
        /// <summary>
        /// Entity type names left out of deployment.
        /// </summary>
        List<string> ExcludedEntityTypes { get; }
        /// <summary>
        /// Per relation type alias, the RelationMode used when deploying it.
        /// </summary>
        List<DeployConfiguration.IRelationTypeSetting> RelationTypes { get; }
        /// <summary>
        /// Maps an editor alias to a value connector type name.
        /// </summary>
        List<DeployConfiguration.IValueConnectorSetting> ValueConnectors { get; }
        /// <summary>
        /// Used together with IgnoreBrokenDependenciesBehavior, which says for which operations
        /// broken dependencies are ignored.
        /// </summary>
        bool IgnoreBrokenDependencies { get; }
        /// <summary>
        /// A flags value; All is Restore | Transfer, which is 3.
        /// </summary>
        IgnoreBrokenDependenciesBehavior IgnoreBrokenDependenciesBehavior { get; }
        /// <summary>
        /// When true, forms are offered for transfer as content items.
        /// </summary>
        bool TransferFormsAsContent { get; }
        /// <summary>
        /// When true, dictionary items are offered for transfer as content items.
        /// </summary>
        bool TransferDictionaryAsContent { get; }
        /// <summary>
        /// When true, member groups are offered for transfer as content items.
        /// </summary>
        bool TransferMemberGroupsAsContent { get; }

        /// <summary>
        /// Indicates whether it is accepted to overwrite existing member groups on the target server.
        /// </summary>
        bool ExportMemberGroups { get; }

        /// <summary>
        /// A flags value where None is 0, so a configured zero turns off both restore and transfer
        /// of members.
        /// </summary>
        MembersDeploymentOperations AllowMembersDeploymentOperations { get; }
        /// <summary>
        /// Which deployment operations may carry domains.
        /// </summary>
        DomainsDeploymentOperations AllowDomainsDeploymentOperations { get; }
        /// <summary>
        /// When true, the in-memory cache is reloaded after artifacts are read from disk.
        /// </summary>
        bool ReloadMemoryCacheFollowingDiskReadOperation { get; }
        /// <summary>
        /// When true, the transfer queue is kept in the database.
        /// </summary>
        bool UseDatabaseTransferQueue { get; }
        /// <summary>
        /// Null when no batch size is configured.
        /// </summary>
        int? SourceDeployBatchSize { get; }
        /// <summary>
        /// PartialFileContents is 0, so it applies when nothing else is chosen.
        /// </summary>
        MediaFileChecksumCalculationMethod MediaFileChecksumCalculationMethod { get; }

        /// <summary>
        /// Amount of signatures to use the "all at once" relation selection mechanism, rather than the one by one method.
        /// </summary>
        int NumberOfSignaturesToUseAllRelationCache { get; }
        /// <summary>
        /// When true, media files whose path is too long do not stop the operation.
        /// </summary>
        bool ContinueOnMediaFilePathTooLongException { get; }
    }

    /// <summary>
    /// Any component that provides the installed languages, for use in looking up <see cref="CultureInfo" />.
    /// </summary>
    /// <remarks>
    /// Umbraco.Deploy only supports culture variants for documents and dictionary translations.
    /// As such the providers of this interface are injected, since it's not available in all supported cases.
    /// </remarks>
    public interface IProvideInstalledLanguages
    {
        /// <summary>
        /// Looks up an installed language by its ISO code.
        /// </summary>
        CultureInfo GetByIsoCode(string isoCode);
    }

    /// <summary>
    /// Defines a workspace.
    /// </summary>
    public interface IWorkspace
    {
        string Git { get; }
        Guid Id { get; }
        string Name { get; }
        string Type { get; }
        string Url { get; }
    }

    /// <summary>
    /// Access to the workspaces an environment can deploy to or restore from.
    /// </summary>
    public interface IWorkspaces
    {
        /// <summary>
        /// Gets the current workspace.
        /// </summary>
        IWorkspace GetCurrentWorkspace();

        /// <summary>
        /// Gets the next (but not current) workspace.
        /// </summary>
        IWorkspace GetNextWorkspace();

        /// <summary>
        /// Gets the restore workspaces, including the current workspace.
        /// </summary>
        IEnumerable<IWorkspace> GetRestoreWorkspaces();

        /// <summary>
        /// Whether restore options are offered for the current workspace.
        /// </summary>
        bool AllowRestoreOptions();
        /// <summary>
        /// Whether deploy options are offered for the current workspace.
        /// </summary>
        bool AllowDeployOptions();
        /// <summary>
        /// Every known workspace, including the current one.
        /// </summary>
        IEnumerable<IWorkspace> GetWorkspaces();
    }

    /// <summary>
    /// Which data of a media file is used to compute its checksum.
    /// </summary>
    public enum MediaFileChecksumCalculationMethod
    {
        PartialFileContents = 0,
        Metadata = 1
    }

    /// <summary>
    /// Flags enum: values combine bitwise, so each single member must stay a distinct power of two.
    /// </summary>
    [Flags]
    public enum IgnoreBrokenDependenciesBehavior
    {
        None = 0,
        Restore = 1,
        Transfer = 2,
        /// <summary>
        /// Equals 3; it changes if another flag is added without updating it.
        /// </summary>
        All = Restore | Transfer
    }

    /// <summary>
    /// Flags enum: values combine bitwise, and HasFlag(Restore) is true for both Restore and All.
    /// </summary>
    [Flags]
    public enum MembersDeploymentOperations
    {
        None = 0,
        Restore = 1,
        Transfer = 2,
        /// <summary>
        /// Equals 3; it changes if another flag is added without updating it.
        /// </summary>
        All = Restore | Transfer
    }
}
