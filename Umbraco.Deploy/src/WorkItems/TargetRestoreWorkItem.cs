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
    /// <summary>
    /// Pulls all content of the selected entity types from a remote source into the local
    /// environment. The whole run happens inside one local deploy scope that commits only on
    /// success.
    /// </summary>
    public class TargetRestoreWorkItem : DeployRestoreWorkItemBase
    {
        private readonly LocalUmbracoEnvironment _environment;
        private readonly DatabaseContext _databaseContext;
        private readonly FileSystemProviderManager _fsManager;
        private readonly IList<string> _skippedEntityTypes;
        private readonly IList<string> _excludedEntityTypes;
        private bool _closedSourceSession;

        public TargetRestoreWorkItem(LocalUmbracoEnvironment environment, DatabaseContext databaseContext, FileSystemProviderManager fsManager, Uri sourceUrl, IList<string> selectEntityTypes, IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes, ILogger logger)
            : base(logger)
        {
            _environment = environment;
            _fsManager = fsManager;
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

            // Each suspension adds its resume action here right after it. The finally block runs
            // them even when the restore throws.
            var resume = new List<Action>();

            // assuming we can stop the world in this environment, we need to suspend some
            // well-behaving core services that would try to do too much work while we're
            // restoring / publishing.
            ScheduledPublishing.Suspend();
            resume.Add(ScheduledPublishing.Resume);

            // Database signature refreshing is suspended for the whole restore and resumed along
            // with the other services.
            DeployComponent.SignatureRefresher.SuspendDatabase();
            resume.Add(DeployComponent.SignatureRefresher.ResumeDatabase);

            try
            {
                await ExecuteAsyncSub(context, resume, token);
            }
            finally
            {
                Report("Restore caches and indexes", 50);
                Timer.Restart();
                // This runs after the deploy scope in ExecuteAsyncSub has been disposed, so
                // services resume only once the transaction has committed or rolled back.
                Aggregate.Try(resume.ToArray());
                ReportTimer();
            }

            Report("Complete", 90);
        }

        private async Task ExecuteAsyncSub(IWorkContext context, List<Action> resume, CancellationToken token)
        {
            using (var scope = _databaseContext.CreateDeployScope(true))
            {
                bool success;

                try
                {
                    await GetSessionOn(Source).ConfigureAwait(false);
                    // Proceed sets this once it has closed the source session. From then on the
                    // source only gets ReportTo, never a second close.
                    _closedSourceSession = false;
                    // A cancellation before Proceed counts as failure, so the source is told the
                    // session failed and the scope is left uncompleted.
                    success = !token.IsCancellationRequested && await Proceed().ConfigureAwait(false);
                    if (_closedSourceSession == false)
                        await CloseSessionOn(Source, success, null).ConfigureAwait(false);
                    else
                        await ReportTo(Source, success, null).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Report("Exception!", 80);
                    // A failure to notify the source must not replace the original exception,
                    // which is rethrown below.
                    try
                    {
                        if (_closedSourceSession == false)
                            await CloseSessionOn(Source, false, e).ConfigureAwait(false);
                        else
                            await ReportTo(Source, false, e).ConfigureAwait(false);
                    }
                    catch
                    {
                        // bah
                    }
                    throw;
                }

                if (success)
                {
                    // Completing only on success means any failure or cancellation rolls back
                    // everything written locally.
                    scope.Complete();

                    // lots of things aren't part of transactions but directly manipulate the
                    // database - running our of your own scope - so now is the time to run
                    // some extra work to rebuild caches and indexes - but on the source all
                    // we need to do is cache and index
                    PageCacheRefresher.SuspendDocumentCache();
                    // This resume, like the index resume, runs after the scope is disposed, i.e.
                    // after the commit.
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
        /// Returns false on cancellation between steps or when the source returned no package.
        /// Other failures throw.
        /// </summary>
        private async Task<bool> Proceed()
        {
            // create a manifest of everything we want to push
            var manifest = await CreateManifestOnSource(SelectEntityTypes, _excludedEntityTypes).ConfigureAwait(false);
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
            // Set right after the early close so that the callers report to the source instead of
            // closing it a second time.
            _closedSourceSession = true;

            // and process package locally
            await ProcessPackage(package).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return false;

            return true;
        }
    }
}
