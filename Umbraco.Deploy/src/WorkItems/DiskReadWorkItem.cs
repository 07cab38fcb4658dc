/*
 * Imports artifacts read from disk into the local environment, with scheduled publishing suspended
 * for the whole run. The artifacts are checked for collisions and sorted by their ordering
 * dependencies, then turned into a manifest in which every entry is in Deploy mode. Inside a
 * deploy scope the local environment reviews that manifest, and only the entries still marked
 * Deploy are packaged and processed. The scope is completed only when processing finishes without
 * cancellation. Resume actions collect in a list while the work runs and are all run in a finally
 * block, which restores scheduled publishing, the document cache and the indexers even when the
 * run fails or returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.ServiceConnectors;
using Umbraco.Deploy.Work;
using Umbraco.Web.Suspendable;

namespace Umbraco.Deploy.WorkItems
{
    public class DiskReadWorkItem : LoggingWorkItemBase
    {
        private readonly LocalUmbracoEnvironment _environment;
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        internal readonly FileSystemProviderManager FsManager;
        internal readonly DatabaseContext DatabaseContext;

        public DiskReadWorkItem(LocalUmbracoEnvironment environment,
            FileSystemProviderManager fsManager, DatabaseContext databaseContext, IServiceConnectorFactory serviceConnectorFactory,
            ILogger logger, string eventTrigger)
            : base(logger)
        {
            _environment = environment;
            _serviceConnectorFactory = serviceConnectorFactory;
            EventTrigger = eventTrigger;
            FsManager = fsManager;
            DatabaseContext = databaseContext;
        }

        public DiskReadWorkItem(Guid id,
            LocalUmbracoEnvironment environment,
            FileSystemProviderManager fsManager, DatabaseContext databaseContext, IServiceConnectorFactory serviceConnectorFactory,
            ILogger logger, string eventTrigger)
            : base(logger, id)
        {
            _environment = environment;
            _serviceConnectorFactory = serviceConnectorFactory;
            EventTrigger = eventTrigger;
            FsManager = fsManager;
            DatabaseContext = databaseContext;
        }

        /// <summary>
        /// Raised at the start of the run, and only when it has subscribers, so they can prepare
        /// before anything is read.
        /// </summary>
        internal static event EventHandler<WorkItemEventArgs> Preparing;

        public string Path { get; set; }

        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();
            Initialize(context, token);

            // Resume actions gathered here are run together in the finally block below, so work
            // that returns early or throws still restores every suspended service.
            var resume = new List<Action>();

            ScheduledPublishing.Suspend();
            // The resume action is queued before the try so that it runs even if the import
            // throws.
            resume.Add(ScheduledPublishing.Resume);

            try
            {
                await ExecuteAsyncSub(context, resume, token);
            }
            finally
            {
                Report("Restore caches and indexes", 50);
                Timer.Restart();
                resume.Try();
                ReportTimer();
            }

            Report("Complete", 90);
        }

        private async Task ExecuteAsyncSub(IWorkContext context, List<Action> resume, CancellationToken token) { 
            if (Preparing != null)
            {
                Report("Preparing", 10);
                Preparing(this, new WorkItemEventArgs(context, token));
            }

            Report("Reading state", 20);
            Timer.Restart();
            // Artifacts are listed fully here because the list is counted, checked for collisions,
            // sorted and indexed afterwards.
            var artifacts = DiskService.ReadArtifacts(Path).ToList();
            ReportTimer();

            // Nothing on disk ends the run before any scope is opened; the finally block still
            // runs.
            if (artifacts.Count == 0)
            {
                Report("No artifacts", 60);
                return;
            }

            if (token.IsCancellationRequested) return;

            Report($"Detecting collisions within {artifacts.Count} artifacts", 25);
            var collisionDetector = new ArtifactCollisionDetector(new ArtifactFileSystem(DiskService.GetArtifactDirectory()), _serviceConnectorFactory);
            var collisionReport = collisionDetector.DetectCollisions(artifacts);
            // Any collision stops the run with an exception carrying the report, before a scope is
            // opened.
            if (collisionReport.HasCollisions)
            {
                var message = collisionReport.ToString();
                Report(message, -1);
                throw new ArtifactCollisionException(collisionReport);
            }

            Report($"Reviewing {artifacts.Count} artifacts", 30);
            Timer.Restart();
            // Each artifact is keyed by its Udi and ordered after the dependencies flagged
            // Ordering, so items it depends on are processed first.
            var tg = new TopoGraph<Umbraco.Core.Udi, IArtifact>(art => art.Udi, art => art.Dependencies.Where(x => x.Ordering).Select(x => x.Udi));
            tg.AddItems(artifacts);
            artifacts = tg.GetSortedItems(true).ToList();

            // Every artifact starts in Deploy mode with its checksum, so the review can drop those
            // already up to date.
            var manifest = new Core.Manifest(artifacts.Select(x => new Manifest.Entry(Manifest.EntryMode.Deploy, x.Udi, x.Checksum)));
            ReportTimer();

            WorkCount = manifest.Count;

            using (var scope = DatabaseContext.CreateDeployScope(true))
            {
                // Proceed is skipped entirely when cancellation is already requested, because &&
                // short-circuits.
                var committed = !token.IsCancellationRequested && await Proceed(artifacts, manifest).ConfigureAwait(false);
                if (committed)
                {
                    // The cache and indexer suspensions are only queued when the import is
                    // committed, and their resume actions run after this scope is disposed.
                    scope.Complete();

                    PageCacheRefresher.SuspendDocumentCache();
                    PageCacheRefresher.SuspendDocumentCache();
                    resume.Add(PageCacheRefresher.ResumeDocumentCache);

                    ExamineEvents.SuspendIndexers();
                    resume.Add(ExamineEvents.ResumeIndexers);

                    AppendLogLine();
                    AppendLogLine("DONE.");
                }

                // An uncommitted run completes no scope and is reported as "Rollback".
                Report(committed ? "Commit" : "Rollback", 40);
            }
        }

        private async Task<bool> Proceed(List<IArtifact> artifacts, Core.Manifest manifest)
        {
            // The review marks entries in place; entries it no longer flags as Deploy are skipped
            // below.
            await _environment.ReviewManifestAsync(Id, manifest, Token).ConfigureAwait(false);

            // The index maps each remaining manifest entry back to its artifact; the filtered list
            // follows the manifest's order.
            var index = artifacts.ToDictionary(x => x.Udi, x => x);
            artifacts = manifest
                .Where(x => x.Mode == Core.Manifest.EntryMode.Deploy)
                .Select(x => index[x.Udi])
                .ToList();
            ReportTimer();
            if (Token.IsCancellationRequested) return false;

            ProcessCount = artifacts.Count;
            if (artifacts.Count == 0)
            {
                Report("Everything is up-to-date", 60);
                // Returning true with nothing to process still commits the scope.
                return true;
            }
            Report($"Processing {artifacts.Count} artifacts", 24);

            var package = new Core.Package {Artifacts = artifacts};

            Timer.Restart();
            package.FileSourceInfos = Core.Package.NoFileSource; // indicate that everything should be included in the package

            AppendLogLine();
            AppendLogLine("PACKAGE:");
            package.ToText(LogBuilder);
            AppendLogLine();
            AppendLogLine("ARTIFACTS:");
            package.Artifacts.ToText(LogBuilder);

            await _environment.ProcessPackageAsync(Id, package, Token).ConfigureAwait(false);
            ReportTimer();
            // A cancellation during processing returns false, so the caller does not complete the
            // scope.
            return !Token.IsCancellationRequested;
        }
    }
}
