/*
 * Writes every local entity of the chosen entity types to disk inside a deploy scope. Each entity
 * type becomes a root range covering all its descendants, and each range is expanded into concrete
 * Udis by the connector for its entity type. Each Udi is then turned into an artifact from the
 * local environment and handed to the disk service to write. Cancellation between steps returns
 * early without completing the scope, and the "DONE." line is only logged on a full run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.ServiceConnectors;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.WorkItems
{
    public class DiskDumpWorkItem : LoggingWorkItemBase
    {
        private readonly LocalUmbracoEnvironment _environment;
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly IDiskEntityService _diskService;
        private readonly DatabaseContext _databaseContext;

        /// <summary>
        /// Entity types to dump; an empty list gives no ranges, and the run writes nothing.
        /// </summary>
        public IList<string> EntityTypes { get; set; } = new List<string>();

        public DiskDumpWorkItem(LocalUmbracoEnvironment environment, IServiceConnectorFactory serviceConnectorFactory, IDiskEntityService diskService, DatabaseContext databaseContext, ILogger logger)
            : base(logger)
        {
            _environment = environment;
            _serviceConnectorFactory = serviceConnectorFactory;
            _diskService = diskService;
            _databaseContext = databaseContext;
        }

        public string Path { get; set; }

        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();
            Initialize(context, token);

            using (var scope = _databaseContext.CreateDeployScope())
            {
                Report("Getting ranges", 20);
                Timer.Restart();
                var ranges = EntityTypes.Select(x => new UdiRange(Umbraco.Core.Udi.Create(x), "this-and-descendants")).ToList();
                ReportTimer();
                if (token.IsCancellationRequested) return;

                AppendLogLine("RANGES:");
                foreach (var range in ranges)
                    AppendLogLine($"Write: {range}");

                Report("Exploding ranges", 20);
                Timer.Restart();
                var udis = new List<Umbraco.Core.Udi>();
                foreach (var range in ranges)
                {
                    var connector = _serviceConnectorFactory.GetConnector(range.EntityType);
                    // The connector appends the Udis in the range to the shared list, so the list
                    // grows across ranges.
                    connector.Explode(range, udis);
                }
                ReportTimer();
                if (token.IsCancellationRequested) return;

                AppendLogLine("WRITING:");
                foreach (var udi in udis)
                    AppendLogLine($"Write: {udi}");

                Report("Writing artifacts", 40);
                // Both counts equal the Udi count because every Udi found is written.
                WorkCount = udis.Count;
                ProcessCount = udis.Count;
                Timer.Restart();
                // Select is lazy, so each artifact is only fetched as the disk service enumerates
                // the sequence inside the write call.
                var artifacts = udis.Select(x => _environment.GetArtifact(Id, x));
                await _diskService.WriteArtifactsAsync(artifacts).ConfigureAwait(false);
                ReportTimer();
                if (token.IsCancellationRequested) return;

                // Reached only when not cancelled; an early return leaves the scope uncompleted.
                scope.Complete();
            }

            AppendLogLine();
            AppendLogLine("DONE.");
        }
    }
}
