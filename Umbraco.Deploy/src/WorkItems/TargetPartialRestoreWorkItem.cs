/*
 * Restores items within given UDI ranges from a remote source into this local environment.
 * ExecuteAsync initializes the base with a RemoteUmbracoEnvironment for SourceUrl as source and
 * the local environment as target. It suspends scheduled publishing and collects each suspended
 * service's resume call in a list that runs in a finally block, even on failure. ExecuteAsyncSub
 * opens a session on the source inside a local deploy scope and runs Proceed, which builds,
 * negotiates and validates the manifest, has the source create a package, closes the source
 * session, then processes the package locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.IO;
using Umbraco.Core.Logging;
using Umbraco.Web.Suspendable;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Work;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.WorkItems
{
    public class TargetPartialRestoreWorkItem : DeployRestoreWorkItemBase
    {
        private readonly LocalUmbracoEnvironment _environment;
        private readonly DatabaseContext _databaseContext;
        private readonly FileSystemProviderManager _fsManager;
        private readonly IEnumerable<UdiRange> _restoreRanges;
        private readonly IEnumerable<string> _skippedEntityTypes;
        private readonly IEnumerable<string> _excludedEntityTypes;
        /// <summary>
        /// Set once Proceed has closed the source session. After that, outcomes are only reported
        /// to the source instead of closing the session a second time.
        /// </summary>
        private bool _closedSourceSession;

        public TargetPartialRestoreWorkItem(LocalUmbracoEnvironment environment, DatabaseContext databaseContext, FileSystemProviderManager fsManager, Uri sourceUrl, IEnumerable<UdiRange> restoreRanges, IList<string> selectEntityTypes, IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes, ILogger logger)
            : base(logger)
        {
            _environment = environment;
            _fsManager = fsManager;
            _restoreRanges = restoreRanges;
            _databaseContext = databaseContext;
            SourceUrl = sourceUrl;
            SelectEntityTypes = selectEntityTypes;
            DeployableEntityTypes = deployEntityTypes.ToList();
            _skippedEntityTypes = skippedEntityTypes.ToList();
            _excludedEntityTypes = excludedEntityTypes.ToList();
        }

        public Uri SourceUrl { get; }
        public IList<string> SelectEntityTypes { get; }

        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();

            Initialize(context, new RemoteUmbracoEnvironment(SourceUrl), _environment, token);

            // Resume actions accumulate in the order services were suspended. ExecuteAsyncSub
            // appends more after a successful commit, and all of them are passed to Aggregate.Try
            // in the finally block.
            var resume = new List<Action>();
            ScheduledPublishing.Suspend();
            resume.Add(ScheduledPublishing.Resume);

            try
            {
                await ExecuteAsyncSub(context, resume, token);
            }
            finally
            {
                Report("Restore caches and indexes", 50);
                Timer.Restart();
                Aggregate.Try(resume);
                ReportTimer();
            }

            Report("Complete", 90);
        }

        private async Task ExecuteAsyncSub(IWorkContext context, List<Action> resume, CancellationToken token)
        {
            // The deploy scope spans the whole restore. It is completed only when success is true,
            // so cancellation, a failed Proceed or an exception leaves it uncompleted.
            using (var scope = _databaseContext.CreateDeployScope(true))
            {
                bool success;

                try
                {
                    await GetSessionOn(Source).ConfigureAwait(false);
                    // Proceed sets this to true once it has closed the source session; until then
                    // the session is still open and must be closed here.
                    _closedSourceSession = false;
                    // Cancellation skips Proceed entirely, which leaves success false.
                    success = !token.IsCancellationRequested && await Proceed().ConfigureAwait(false);
                    if (_closedSourceSession == false)
                        await CloseSessionOn(Source, success, null).ConfigureAwait(false);
                    else
                        await ReportTo(Source, success, null).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Report("Exception!", 80);
                    try
                    {
                        if (_closedSourceSession == false)
                            await CloseSessionOn(Source, false, e).ConfigureAwait(false);
                        else
                            await ReportTo(Source, false, e).ConfigureAwait(false);
                    }
                    catch
                    { /* bah */ }
                    throw;
                }

                // The resume actions queued here run only after the scope is disposed, in the
                // finally block of ExecuteAsync.
                if (success)
                {
                    scope.Complete();

                    // lots of things aren't part of transactions but directly manipulate the
                    // database - running our of your own scope - so now is the time to run
                    // some extra work to rebuild caches and indexes - but on the source all
                    // we need to do is cache and index
                    PageCacheRefresher.SuspendDocumentCache();
                    PageCacheRefresher.SuspendDocumentCache();
                    resume.Add(PageCacheRefresher.ResumeDocumentCache);

                    ExamineEvents.SuspendIndexers();
                    resume.Add(ExamineEvents.ResumeIndexers);


                    AppendLogLine();
                    AppendLogLine("DONE.");
                }

                Report(success ? "Commit" : "Rollback", 40);
            }
        }

        /// <summary>
        /// Returns false on cancellation at any checkpoint or when no package was produced. Returns
        /// true only after the package has been processed locally without cancellation.
        /// </summary>
        private async Task<bool> Proceed()
        {
            // create a manifest of everything we want to push
            var manifest = await CreateManifestOnSource(_restoreRanges, _excludedEntityTypes).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return false;

            // negotiate the manifest
            await NegotiateManifest(manifest, _excludedEntityTypes).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return false;

            // those entries will be skipped
            foreach (var entry in manifest)
                if (entry.Mode == Manifest.EntryMode.Deploy && _skippedEntityTypes.Contains(entry.Udi.EntityType))
                    entry.Mode = Manifest.EntryMode.Skip;

            // validate the manifest so we're ready to push it
            ValidateManifest(manifest, ValidationContext.Restore);

            // create a package of everything we want to push
            var package = await CreatePackageOnSource(manifest, SourceUrl).ConfigureAwait(false);
            if (package == null || Token.IsCancellationRequested)
                return false;

            // end the transaction on source
            await CloseSessionOn(Source, true, null, true).ConfigureAwait(false);
            _closedSourceSession = true;

            // and process package locally
            await ProcessPackage(package).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return false;

            return true;
        }
    }
}
