/*
 * Builds the disk-related deploy work items, passing each one only the services it needs out of
 * the set injected at construction. Every Create method returns a new instance, and the factory
 * keeps no state besides those service references. The dump, read, clear-signatures and
 * dictionary-repair items all receive the deploy scope provider. The set-signatures item is the
 * only one that does not; it takes the signature service, deploy settings and service context
 * instead.
 */
using System;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts.Services;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Persistence;
using Umbraco.Deploy.Support;
using Umbraco.Deploy.Work.WorkItems;
using Umbraco.Examine;

namespace Umbraco.Deploy.Work
{
    public class DiskWorkItemFactory : IDiskWorkItemFactory
    {
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly FileSystems _fsManager;
        private readonly ILogger _logger;
        private readonly IArtifactCollisionDetector _artifactCollisionDetector;
        private readonly IDeployScopeProvider _deployScopeProvider;
        private readonly IndexRebuilder _indexRebuilder;
        private readonly ISignatureService _signatureService;
        private readonly IDeploySettings _deploySettings;
        private readonly ServiceContext _serviceContext;

        /// <summary>
        /// Resolves the signature service, deploy settings and service context from the global
        /// Current.Factory container at construction time, so that container must already be set
        /// up.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public DiskWorkItemFactory(IServiceConnectorFactory serviceConnectorFactory, FileSystems fsManager, ILogger logger, IArtifactCollisionDetector artifactCollisionDetector, IDeployScopeProvider deployScopeProvider, IndexRebuilder indexRebuilder)
            : this(serviceConnectorFactory, fsManager, logger, artifactCollisionDetector, deployScopeProvider,
                indexRebuilder, Current.Factory.GetInstance<ISignatureService>(),
                Current.Factory.GetInstance<IDeploySettings>(),
                Current.Factory.GetInstance<ServiceContext>())
        { }

        /// <summary>
        /// Stores the given services as they are; each Create method picks from them.
        /// </summary>
        public DiskWorkItemFactory(IServiceConnectorFactory serviceConnectorFactory, FileSystems fsManager, ILogger logger, IArtifactCollisionDetector artifactCollisionDetector, IDeployScopeProvider deployScopeProvider, IndexRebuilder indexRebuilder, ISignatureService signatureService, IDeploySettings deploySettings, ServiceContext serviceContext)
        {
            _serviceConnectorFactory = serviceConnectorFactory;
            _fsManager = fsManager;
            _logger = logger;
            _artifactCollisionDetector = artifactCollisionDetector;
            _deployScopeProvider = deployScopeProvider;
            _indexRebuilder = indexRebuilder;
            _signatureService = signatureService;
            _deploySettings = deploySettings;
            _serviceContext = serviceContext;
        }

        /// <summary>
        /// The disk entity service comes from the caller on each call instead of from the
        /// constructor.
        /// </summary>
        public DiskDumpWorkItem CreateDiskDump(CurrentEnvironment environment, IDiskEntityService diskEntityService)
        {
            return new DiskDumpWorkItem(environment, _serviceConnectorFactory, diskEntityService, _deployScopeProvider, _logger);
        }

        /// <summary>
        /// The id and event trigger are passed straight through. The read item is the only one
        /// given the file systems, collision detector and index rebuilder.
        /// </summary>
        public DiskReadWorkItem CreateDiskRead(Guid id, CurrentEnvironment environment, string eventTrigger)
        {
            return new DiskReadWorkItem(id, environment, _fsManager, _artifactCollisionDetector, _deployScopeProvider, _logger, _indexRebuilder, eventTrigger);
        }

        public ClearSignaturesWorkItem CreateClearSignatures()
        {
            return new ClearSignaturesWorkItem(_deployScopeProvider, _logger);
        }

        public SetSignaturesWorkItem CreateSetSignatures()
        {
            return new SetSignaturesWorkItem(_signatureService, _serviceConnectorFactory, _deploySettings,
                _serviceContext, _logger);
        }

        public RepairDictionaryIdsWorkItem CreateRepairDictionaryIds()
        {
            return new RepairDictionaryIdsWorkItem(_deployScopeProvider, _logger);
        }
    }
}
