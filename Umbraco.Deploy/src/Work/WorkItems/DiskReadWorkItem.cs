/*
 * Reads deployment artifacts from a disk path and applies them through the current environment as
 * one package inside a deploy scope. ExecuteAsync suspends scheduled publishing and then runs
 * ExecuteAsyncSub; its finally block runs the collected resume actions whether the work succeeds,
 * returns early or throws. ExecuteAsyncSub reads and converts artifacts, rejects collisions, sorts
 * them by their ordering dependencies and builds a manifest, then calls Proceed inside a deploy
 * scope. Proceed lets the environment review the manifest, keeps only entries still marked Deploy,
 * and processes them as a package. The scope is completed only when Proceed returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Artifacts.Services;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Events;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Persistence;
using Umbraco.Web.Suspendable;
using Umbraco.Examine;

namespace Umbraco.Deploy.Work.WorkItems
{
    public class DiskReadWorkItem : LoggingWorkItemBase
    {
        private readonly CurrentEnvironment _environment;
        internal readonly FileSystems FsManager;
        private readonly IArtifactCollisionDetector _collisionDetector;
        private readonly IDeployScopeProvider _deployScopeProvider;
        private readonly IndexRebuilder _indexRebuilder;



        public DiskReadWorkItem(Guid id, CurrentEnvironment environment, FileSystems fsManager, IArtifactCollisionDetector collisionDetector, IDeployScopeProvider deployScopeProvider, ILogger logger, IndexRebuilder indexRebuilder, string eventTrigger)
            : base(logger, id)
        {
            _environment = environment;
            EventTrigger = eventTrigger;
            FsManager = fsManager;
            _collisionDetector = collisionDetector;
            _deployScopeProvider = deployScopeProvider;
            _indexRebuilder = indexRebuilder;
        }

        public string Path { get; set; }

        /// <summary>
        /// Static, so a handler attached here is raised by every instance, once per run, before
        /// artifacts are read.
        /// </summary>
        internal static event EventHandler<WorkItemEventArgs> Preparing;

        public IScopeProvider ScopeProvider => _deployScopeProvider.UmbracoCoreScopeProvider();

        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();
            Initialize(context, token);
            // Undo actions, run in order in ExecuteAsync's finally; cache and index resumes are
            // added only on the commit path.
            var resume = new List<Action>();
            ScheduledPublishing.Suspend();
            resume.Add(ScheduledPublishing.Resume);

            try
            {
                await ExecuteAsyncSub(context, resume, token);
            }
            finally
            {
                // restore caches
                Report("Restore caches and indexes", 50);
                Timer.Restart();
                // Runs after the deploy scope in ExecuteAsyncSub has already been disposed, so
                // caches and indexers resume only once the scope has ended.
                Aggregate.Try(resume);
                ReportTimer();
            }

            Report("Complete", 90);
        }

        private async Task ExecuteAsyncSub(IWorkContext context, List<Action> resume, CancellationToken token)
        {
            // task can be set to prepare before we start
            if (Preparing != null)
            {
                Report("Preparing", 10);
                Preparing(this, new WorkItemEventArgs(context, token));
            }

            // get artifacts
            Report("Reading state", 20);
            Timer.Restart();
            // Materialised once so the list can be counted, sorted and enumerated several times
            // without reading the disk again.
            var artifacts = DiskService.ReadArtifacts(Path).ToList();

            UmbracoCmsCompatibility.ConvertArtifacts(artifacts);

            ReportTimer();

            // Returning here still runs the finally in ExecuteAsync, so scheduled publishing is
            // resumed and "Complete" is reported.
            if (artifacts.Count == 0)
            {
                Report("No artifacts", 60);
                return;
            }

            if (token.IsCancellationRequested) return;

            // detect collisions
            Report($"Detecting collisions within {artifacts.Count} artifacts", 25);
            var collisions = _collisionDetector.DetectCollisions(artifacts);
            if (collisions.HasCollisions)
            {
                var collisionsText = collisions.ToString();
                Report(collisionsText, -1);
                // The exception propagates to the caller only after the finally in ExecuteAsync
                // has restored scheduled publishing.
                throw new ArtifactCollisionException(collisions);
            }

            Report($"Reviewing {artifacts.Count} artifacts", 30);
            Timer.Restart();

            // 1. Arrange artifacts per type & identifier
            var typesOrdering = new TopoGraph<Udi, IArtifact>(x => x.Udi, x => x.Dependencies.Where(d => d.Ordering).Select(d => d.Udi));
            typesOrdering.AddItems(artifacts);
            artifacts = typesOrdering.GetSortedItems().ToList();
            // One Deploy entry per artifact, carrying its checksum, in sorted order; the
            // environment's review works from these entries.
            var manifest = new Manifest(artifacts.Select(x => new Manifest.Entry(Manifest.EntryMode.Deploy, x.Udi, x.Checksum)));
            ReportTimer();

            // Counts the entries before review, whereas ProcessCount counts those left afterwards;
            // for example, 10 entries with 3 still marked Deploy give WorkCount 10 and
            // ProcessCount 3.
            WorkCount = manifest.Count;

            // Leaving this block without scope.Complete() is what the code reports as a rollback.
            using (var scope = _deployScopeProvider.CreateDeployScope(true))
            {
                // allow this to be cancelled
                if (token.IsCancellationRequested)
                {
                    // rollback
                    Report("Rollback", 40);
                    return;
                }

                // environment
                if (await Proceed(artifacts, manifest).ConfigureAwait(false) == false)
                {
                    Report("Rollback", 40);
                    return;
                }

                // Reached only when Proceed returned true, that is, when nothing needed processing
                // or processing finished without cancellation.
                scope.Complete();

                // deal with caches and indexes
                PageCacheRefresher.SuspendDocumentCache();
                resume.Add(PageCacheRefresher.ResumeDocumentCache);
                ExamineEvents.SuspendIndexers(Logger);
                resume.Add(() => ExamineEvents.ResumeIndexers(_indexRebuilder, Logger));

                AppendLogLine();
                AppendLogLine("DONE.");
                Report("Commit", 40);


            }
        }

        /// <summary>
        /// Returns false only on cancellation; the caller then skips scope completion.
        /// </summary>
        private async Task<bool> Proceed(List<IArtifact> artifacts, Manifest manifest)
        {
            // Entries whose mode is no longer Deploy after this review are dropped below.
            await _environment.ReviewManifestAsync(Id, manifest, Token).ConfigureAwait(false);

            // 4. Get composed entities and pack them into a package.
            var index = artifacts.ToDictionary(x => x.Udi, x => x);
            // Keeps manifest order, so the sorted dependency order survives the filtering.
            artifacts = manifest.Where(x => x.Mode == Manifest.EntryMode.Deploy)
                .Select(x => index[x.Udi]).ToList();
            ReportTimer();

            // 5. Process the package.
            if (Token.IsCancellationRequested) return false;

            ProcessCount = artifacts.Count;
            if (artifacts.Count == 0)
            {
                Report("Everything is up-to-date", 60);
                return true; // nothing is going to happen, don't bother
            }

            Report(string.Format("Processing {0} artifacts", artifacts.Count), 24);
            var package = new Package { ArtifactsWithOptions = artifacts.Select(x => new ArtifactWithOptions(x)) };
            Timer.Restart();

            package.FileSourceInfos = Package.NoFileSource;

            AppendLogLine();
            AppendLogLine("PACKAGE:");
            package.ToText(LogBuilder);
            AppendLogLine();
            AppendLogLine("ARTIFACTS:");
            package.Artifacts.ToText(LogBuilder);

            await _environment.ProcessPackageAsync(Id, package, Token).ConfigureAwait(false);
            ReportTimer();
            // A cancellation during processing yields false, so the scope is not completed.
            return !Token.IsCancellationRequested;
        }
    }
}
