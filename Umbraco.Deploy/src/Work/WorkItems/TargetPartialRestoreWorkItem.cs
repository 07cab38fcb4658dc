using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Persistence;
using Umbraco.Deploy.Work.Mismatch;
using Umbraco.Examine;
using Umbraco.Web.Suspendable;

namespace Umbraco.Deploy.Work.WorkItems
{
    /// <summary>
    /// Restores the ranges given to the constructor instead of whole entity types, inside one
    /// deploy scope on the target, with publishing, caching and indexing paused.
    /// </summary>
    public class TargetPartialRestoreWorkItem : DeployRestoreWorkItemBase
    {
        private readonly CurrentEnvironment _environment;
        private readonly IDeployScopeProvider _deployScopeProvider;
        private readonly IEnumerable<UdiRange> _restoreRanges;
        private readonly IEnumerable<string> _skippedEntityTypes;
        private readonly IEnumerable<string> _excludedEntityTypes;
        private readonly IndexRebuilder _indexRebuilder;
        /// <summary>
        /// Becomes true once the source session is closed in Proceed, so the final call only
        /// reports the outcome instead of closing the session a second time.
        /// </summary>
        private bool _closedSourceSession;

        public TargetPartialRestoreWorkItem(CurrentEnvironment environment, IDeployScopeProvider deployScopeProvider, IEnvironmentInfo sourceEnvironment, IEnumerable<UdiRange> restoreRanges, IList<string> selectEntityTypes, IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes, ILogger logger, ISignatureService signatureService, IServiceConnectorFactory serviceConnectorFactory, IResolveSchemaMismatch schemaMismatchResolver, ICurrentEnvironmentInfo currentEnvironmentInfo, IndexRebuilder indexRebuilder)
            : base(logger, schemaMismatchResolver, signatureService, serviceConnectorFactory, currentEnvironmentInfo)
        {
            _environment = environment;
            _deployScopeProvider = deployScopeProvider;
            _restoreRanges = restoreRanges;

            SourceEnvironment = sourceEnvironment;
            SelectEntityTypes = selectEntityTypes;
            DeployableEntityTypes = deployEntityTypes.ToList();
            _skippedEntityTypes = skippedEntityTypes.ToList();
            _excludedEntityTypes = excludedEntityTypes.ToList();
            _indexRebuilder = indexRebuilder;
        }

        #region Source/Target/Selection

        public IEnvironmentInfo SourceEnvironment { get; }
        public IList<string> SelectEntityTypes { get; }

        #endregion

        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();

            // Must run before anything else, because Report, Timer, Source and Token used below
            // all depend on this initialization.
            Initialize(context, new RemoteUmbracoEnvironment(SourceEnvironment), _environment, token);

            // action to invoke at the end of the deployment
            var resume = new List<Action>();

            // ensure we cannot publish while we are running
            // E.g. It's not uncommon for an old edit to be published after a restore has taken place
            // where the node has changed to unpublished.  In essence this would then put the node into 
            // newly published state without actually publishing.
            // We also don't want db locks in our tables while we are restoring.
            ScheduledPublishing.Suspend();
            // Every suspend is paired with a resume in this list, so the finally block can undo
            // whatever was suspended, even when an exception is thrown.
            resume.Add(ScheduledPublishing.Resume);

            try
            {
                await ExecuteAsyncSub(context, resume, token);
            }
            finally
            {
                // Runs whether the restore succeeded, failed or threw, so publishing, the document
                // cache and the indexers are never left suspended.
                Report("Restore caches and indexes", 50);
                Timer.Restart();
                resume.Try();
                ReportTimer();
            }

            Report("Complete", 90);
        }

        private async Task ExecuteAsyncSub(IWorkContext context, List<Action> resume, CancellationToken token)
        {
            using (var scope = _deployScopeProvider.CreateDeployScope())
            {
                bool success;
                try
                {
                    // sync session
                    await GetSessionOn(Source).ConfigureAwait(false);
                    // Reset after the session is opened, so a value left from an earlier run
                    // cannot make the source session go unclosed.
                    _closedSourceSession = false;

                    // proceed
                    success = !token.IsCancellationRequested && await Proceed().ConfigureAwait(false);

                    // Proceed may already have closed the source session after the package was
                    // built. In that case the source only receives the outcome.
                    if (!_closedSourceSession)
                        await CloseSessionOn(Source, success).ConfigureAwait(false);
                    else
                        await ReportTo(Source, success).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // A failure while notifying the source is swallowed so it cannot hide the
                    // original exception, which is rethrown below.
                    Report("Exception!", e, 80);
                    try
                    {
                        if (!_closedSourceSession)
                            await CloseSessionOn(Source, false, e).ConfigureAwait(false);
                        else
                            await ReportTo(Source, false, e).ConfigureAwait(false);
                    }
                    catch
                    {
                        // what can we do? it failed already
                        // better reports errors in Umbraco's log rather than nothing
                    }
                    throw;
                }

                // The scope is completed only on success. Disposing it without completion rolls
                // back everything the package import wrote.
                if (success)
                {
                    // commit database - dirty entities can safely go too
                    scope.Complete();

                                    // cannot suspend distributed cache - because, hey, we could be running on SQLCE
                    // so... just make sure the document cache won't try to rebuild itself while we run
                    PageCacheRefresher.SuspendDocumentCache();
                    // The cache and indexers are suspended only after a commit. Their resumes run
                    // last, in the finally block, so they are resumed and rebuilt against
                    // committed data.
                    resume.Add(PageCacheRefresher.ResumeDocumentCache);

                    // suspend all indexers - will resume + rebuild
                    ExamineEvents.SuspendIndexers(Logger);
                    resume.Add(() => ExamineEvents.ResumeIndexers(_indexRebuilder, Logger));

                    // deployment is complete
                    AppendLogLine();
                    AppendLogLine("DONE.");
                }

                Report(success ? "Commit" : "Rollback", 40);
            }
        }

        #region Proceed

        /// <summary>
        /// Returns false when cancelled or when no package is produced. Throws on failure. The
        /// caller then rolls the scope back.
        /// </summary>
        private async Task<bool> Proceed()
        {
            // this need to run within the DB transaction

            // create a manifest on the source
            // get the source to negotiate the manifest with us
            // processes each entry
            //   if schema entry error => create - accept
            //   if data entry error => do not accept (no overwrite)
            //   if data is newer than data, check dependencies
            //       if there is a name conflict, accept (target will rename)
            //       else do not accept (no overwrite)
            //   returns accepted
            var manifest = await CreateManifestOnSource(_restoreRanges, _excludedEntityTypes).ConfigureAwait(false);
            // A true return here, or at any later check, means rollback. Nothing has been imported
            // yet.
            if (Token.IsCancellationRequested)
                return false;

            // at this point the source should be locked to our transaction
            // but the target may be concurrently modified

            await NegotiateManifest(manifest, _excludedEntityTypes).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return false;


            // Set entries which have the skipped entity types to SKIP before validating
            // This ensure if it is a dependency of the thing we need to DEPLOY, that it will
            // still be present when the restore occurs

            foreach (var entry in manifest)
            {
                // we should obviously never skip an entry which will be removed
                // (there shouldn't be any because we're browsing the local environment)

                if (entry.Mode == Manifest.EntryMode.Deploy && _skippedEntityTypes.Contains(entry.Udi.EntityType))
                    entry.Mode = Manifest.EntryMode.Skip;
            }

            // Validation must follow the skip marking, so skipped dependencies count as present
            // rather than missing.
            await ValidateManifest(manifest, ValidationContext.Restore);


            // create a package with all data
            var package = await CreatePackageOnSource(manifest, SourceEnvironment.Uri).ConfigureAwait(false);
            if (package == null || Token.IsCancellationRequested)
                return false;

            // close the source session because we don't need it anymore
            // unwind session on source, commit changes
            // this is the normal source session unwinding.
            await CloseSessionOn(Source, true, null, true).ConfigureAwait(false);

            // Set right after the close, so that a failure during ProcessPackage reports to the
            // source instead of closing its session again.
            _closedSourceSession = true;

            // process the package, within the transaction
            // ie imports into the target, and commit, or rollback on error
            await ProcessPackage(package).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return false;

            return true;
        }

        #endregion
    }
}
