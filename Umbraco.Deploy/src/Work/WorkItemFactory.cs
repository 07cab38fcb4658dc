/*
 * Builds the work items that the environment runs, supplying each one from dependencies injected
 * once into the factory, so callers pass only per-request values. Sessions need only the scope
 * provider. Deploys and restores also receive logging, signatures, service connectors, schema
 * mismatch handling and current environment info. Restores add the index rebuilder, and the newer
 * deploy overload adds the configured batch size.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Persistence;
using Umbraco.Deploy.Work.Mismatch;
using Umbraco.Deploy.Work.WorkItems;
using Umbraco.Examine;

namespace Umbraco.Deploy.Work
{
    public class WorkItemFactory : IWorkItemFactory
    {
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly IDeployScopeProvider _deployScopeProvider;
        private readonly IFileTypeCollection _fileTypes;
        private readonly ILogger _logger;
        private readonly ISignatureService _signatureService;
        private readonly IResolveSchemaMismatch _schemaMismatchResolver;
        private readonly ICurrentEnvironmentInfo _currentEnvironmentInfo;
        private readonly IndexRebuilder _indexRebuilder;
        private readonly IDeploySettings _deploySettings;

        /// <summary>
        /// Forwards to the full constructor, reading deploy settings from the global
        /// Current.Configs instead of taking them as a parameter.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public WorkItemFactory(IServiceConnectorFactory serviceConnectorFactory, IDeployScopeProvider deployScopeProvider, IFileTypeCollection fileTypes, ILogger logger, ISignatureService signatureService, IResolveSchemaMismatch schemaMismatchResolver, ICurrentEnvironmentInfo currentEnvironmentInfo, IndexRebuilder indexRebuilder)
            : this(serviceConnectorFactory, deployScopeProvider, fileTypes, logger, signatureService, schemaMismatchResolver, currentEnvironmentInfo, indexRebuilder, Current.Configs.DeploySettings())
        { }

        /// <summary>
        /// Stores each dependency as given, with no null checks; _deploySettings is read only when
        /// a source deploy is created through the newer overload.
        /// </summary>
        public WorkItemFactory(IServiceConnectorFactory serviceConnectorFactory, IDeployScopeProvider deployScopeProvider, IFileTypeCollection fileTypes, ILogger logger, ISignatureService signatureService, IResolveSchemaMismatch schemaMismatchResolver, ICurrentEnvironmentInfo currentEnvironmentInfo, IndexRebuilder indexRebuilder, IDeploySettings deploySettings)
        {
            _serviceConnectorFactory = serviceConnectorFactory;
            _deployScopeProvider = deployScopeProvider;
            _fileTypes = fileTypes;
            _logger = logger;
            _signatureService = signatureService;
            _schemaMismatchResolver = schemaMismatchResolver;
            _currentEnvironmentInfo = currentEnvironmentInfo;
            _indexRebuilder = indexRebuilder;
            _deploySettings = deploySettings;
        }

        public SessionWorkItem CreateSession()
        {
            return new SessionWorkItem(_deployScopeProvider);
        }

        /// <summary>
        /// Passes the caller's id to the session instead of letting it generate its own.
        /// </summary>
        public SessionWorkItem CreateSession(Guid id)
        {
            return new SessionWorkItem(_deployScopeProvider, id);
        }

        /// <summary>
        /// Builds the item without touching _deploySettings, so the configured
        /// SourceDeployBatchSize is not passed on this path.
        /// </summary>
        [Obsolete("Please use the method taking a collection of SourceDeployItems. This method will be removed in a future version.")]
        public SourceDeployWorkItem CreateSourceDeploy(CurrentEnvironment environment, Uri sourceUrl, IEnvironmentInfo sourceEnvironmentInfo, IEnumerable<Udi> udis, IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes)
        {
            return new SourceDeployWorkItem(environment, _deployScopeProvider, _fileTypes, sourceUrl, sourceEnvironmentInfo, udis, deployEntityTypes, skippedEntityTypes, excludedEntityTypes, _logger, _signatureService, _serviceConnectorFactory, _schemaMismatchResolver, _currentEnvironmentInfo);
        }

        // DEPLOY
        public SourceDeployWorkItem CreateSourceDeploy(CurrentEnvironment environment, Uri sourceUrl, IEnvironmentInfo sourceEnvironmentInfo, IEnumerable<UdiWithOptions> items, IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes)
        {
            // The batch size is read from _deploySettings on each call and handed to the work item
            // along with the per-UDI options.
            return new SourceDeployWorkItem(environment, _deployScopeProvider, _fileTypes, sourceUrl, sourceEnvironmentInfo, items, deployEntityTypes, skippedEntityTypes, excludedEntityTypes, _logger, _signatureService, _serviceConnectorFactory, _schemaMismatchResolver, _currentEnvironmentInfo, _deploySettings.SourceDeployBatchSize);
        }

        /// <summary>
        /// Restore items also receive the index rebuilder. Here service connectors come before
        /// signatures, the reverse of the deploy and partial-restore calls, so keep argument
        /// positions matched when editing.
        /// </summary>
        public TargetRestoreWorkItem CreateTargetRestore(CurrentEnvironment environment, IEnvironmentInfo sourceEnvironmentInfo, IList<string> selectEntityTypes, IList<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes)
        {
            return new TargetRestoreWorkItem(environment, _deployScopeProvider, sourceEnvironmentInfo, selectEntityTypes, deployEntityTypes, skippedEntityTypes, excludedEntityTypes, _logger, _serviceConnectorFactory, _signatureService, _schemaMismatchResolver, _currentEnvironmentInfo, _indexRebuilder);
        }

        // RESTORE
        public TargetPartialRestoreWorkItem CreateTargetPartialRestore(CurrentEnvironment environment, IEnvironmentInfo sourceEnvironment, IEnumerable<UdiRange> restoreRanges, IList<string> selectEntityTypes, IList<string> deployEntityTypes, IList<string> ignoreEntityTypes, List<string> excludedEntityTypes)
        {
            // Limits the restore to the given UDI ranges; unlike the full restore, signatures come
            // before service connectors.
            return new TargetPartialRestoreWorkItem(environment, _deployScopeProvider, sourceEnvironment, restoreRanges, selectEntityTypes, deployEntityTypes, ignoreEntityTypes, excludedEntityTypes, _logger, _signatureService, _serviceConnectorFactory, _schemaMismatchResolver, _currentEnvironmentInfo, _indexRebuilder);
        }
    }
}
