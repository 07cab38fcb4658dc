/*
 * Writes every entity of the configured entity types to disk. Each type becomes a
 * this-and-descendants range, and each range is exploded by its type's connector into UDIs. Each
 * UDI is then fetched as an artifact from the current environment, and the artifacts are handed to
 * the disk service. All of this runs inside one deploy scope that is completed only when no
 * cancellation was seen. Progress and timings go both to the log builder and to the logger.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;

namespace Umbraco.Deploy.Work.WorkItems
{
    /// <summary>
    /// Dumps the definitions of all entities to disk.
    /// </summary>
    public class DiskDumpWorkItem : LoggingWorkItemBase
    {
        private readonly Environments.CurrentEnvironment _environment;
        private readonly Connectors.ServiceConnectors.IServiceConnectorFactory _serviceConnectorFactory;
        private readonly IDiskEntityService _diskService;
        private readonly Persistence.IDeployScopeProvider _deployScopeProvider;
        private readonly ILogger _logger;

        /// <summary>
        /// Gets or sets the list of entity types to manifest.
        /// </summary>
        public IList<string> EntityTypes { get; set; } = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="DiskDumpWorkItem"/> class.
        /// </summary>
        public DiskDumpWorkItem(
            Environments.CurrentEnvironment environment,
            Connectors.ServiceConnectors.IServiceConnectorFactory serviceConnectorFactory,
            IDiskEntityService diskService,
            Persistence.IDeployScopeProvider deployScopeProvider,
            ILogger logger)
            : base(logger)
        {
            _environment = environment;
            _serviceConnectorFactory = serviceConnectorFactory;
            _diskService = diskService;
            _deployScopeProvider = deployScopeProvider;
            _logger = logger;
        }

        /// <summary>
        /// Gets or sets the output path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Executes the work item.
        /// </summary>
        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();

            Initialize(context, token);

            using (var scope = _deployScopeProvider.CreateDeployScope(false))
            {
                Report("Getting ranges", 20);
                Timer.Restart();
                // For example, EntityTypes of "document" and "media" gives two ranges, each
                // covering that type's UDI and its descendants; an empty list gives no ranges and
                // so nothing is written.
                var ranges = EntityTypes.Select(x => new UdiRange(Udi.Create(x), "this-and-descendants")).ToList();
                ReportTimer();
                if (token.IsCancellationRequested) return;

                AppendLogLine("RANGES:");
                _logger.Info<DiskDumpWorkItem>("Ranges {Ranges}", ranges);
                foreach (var range in ranges)
                {
                    AppendLogLine($"Write: {range}");
                    _logger.Info<DiskDumpWorkItem>("Write {Range}", range);
                }

                Report("Exploding ranges", 20);
                Timer.Restart();
                var udis = new List<Udi>();
                // All ranges append into the same list, each through the connector for its own
                // entity type.
                foreach (var range in ranges)
                    _serviceConnectorFactory.GetConnector(range.EntityType).Explode(range, udis);
                ReportTimer();
                if (token.IsCancellationRequested) return;

                AppendLogLine("WRITING:");
                _logger.Info<DiskDumpWorkItem>("Writing {UDIS}", udis);
                foreach (var udi in udis)
                {
                    AppendLogLine($"Write: {udi}");
                    _logger.Info<DiskDumpWorkItem>("Write {UDI}", udi);
                }
                Report("Writing artifacts", 40);

                // Both counts equal the number of exploded UDIs, because every UDI is written.
                WorkCount = udis.Count;
                ProcessCount = udis.Count;

                Timer.Restart();
                // Select is lazy, so each artifact is fetched from the environment only while the
                // disk service enumerates the sequence, inside the timed section.
                var artifacts = udis.Select(x => _environment.GetArtifact(Id, x));
                await _diskService.WriteArtifactsAsync(artifacts).ConfigureAwait(false);
                ReportTimer();

                if (token.IsCancellationRequested) return;

                // Any cancellation return above skips this call, so the scope is disposed without
                // being completed.
                scope.Complete();
            }

            AppendLogLine();
            AppendLogLine("DONE.");
        }
    }
}
