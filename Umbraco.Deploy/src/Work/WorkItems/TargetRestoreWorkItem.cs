using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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
    /// Full restore of the selected entity types into the target, inside one deploy scope. Unlike
    /// the partial restore, it also suspends database signatures.
    /// </summary>
    public class TargetRestoreWorkItem : DeployRestoreWorkItemBase
    {
        private readonly CurrentEnvironment _environment;
        private readonly IDeployScopeProvider _deployScopeProvider;
        private readonly ISignatureService _signatureService;
        private readonly IList<string> _skippedEntityTypes;
        private readonly IList<string> _excludedEntityTypes;
        private readonly IndexRebuilder _indexRebuilder;
        private bool _closedSourceSession;

        public TargetRestoreWorkItem(CurrentEnvironment environment, IDeployScopeProvider deployScopeProvider, IEnvironmentInfo sourceEnvironementInfo, IList<string> selectEntityTypes, IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes, ILogger logger, IServiceConnectorFactory serviceConnectorFactory, ISignatureService signatureService, IResolveSchemaMismatch schemaMismatchResolver, ICurrentEnvironmentInfo currentEnvironmentInfo, IndexRebuilder IndexRebuilder)
            : base(logger, schemaMismatchResolver, signatureService, serviceConnectorFactory, currentEnvironmentInfo)
        {
            _environment = environment;
            _deployScopeProvider = deployScopeProvider;
            _signatureService = signatureService;

            SourceEnvironment = sourceEnvironementInfo;
            SelectEntityTypes = selectEntityTypes;
            DeployableEntityTypes = deployEntityTypes.ToList();
            _skippedEntityTypes = skippedEntityTypes.ToList();
            _excludedEntityTypes = excludedEntityTypes.ToList();
            _indexRebuilder = IndexRebuilder;
        }

        #region Source/Target/Selection

        public IEnvironmentInfo SourceEnvironment { get; }
        public IList<string> SelectEntityTypes { get;}

        #endregion

        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();

            Initialize(context, new RemoteUmbracoEnvironment(SourceEnvironment), _environment, token);
            
            // action to invoke at the end of the deployment
            var resume = new List<Action>();

            // ensure we cannot publish while we are running
            // E.g. It's not uncommon for an old edit to be published after a restore has taken place
            // where the node has changed to unpublished.  In essence this would then put the node into 
            // newly published state without actually publishing.
            // We also don't want db locks in our tables while we are restoring.
            ScheduledPublishing.Suspend();
            resume.Add(ScheduledPublishing.Resume);

            // on the target we need to suspend the signature service (data integrity checks)
            _signatureService.SuspendDatabase();
            // Added after the publishing resume, so list order decides the order in which the
            // finally block resumes them.
            resume.Add(_signatureService.ResumeDatabase);            

            try
            {
                await ExecuteAsyncSub(context, resume, token);
            }
            finally
            {
                Report("Restore caches and indexes", 50);
                Timer.Restart();
                // The list is copied to an array, so the resumes added in ExecuteAsyncSub are all
                // included, and the list is not changed while it is being walked.
                resume.ToArray().Try();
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
                    // Reset after the session opens, so the closing logic reflects only this run.
                    _closedSourceSession = false;

                    // proceed
                    success = !token.IsCancellationRequested && await Proceed().ConfigureAwait(false);

                    // The session is closed here only if Proceed did not close it already.
                    // Otherwise only the result is reported.
                    if (!_closedSourceSession)
                        await CloseSessionOn(Source, success).ConfigureAwait(false);
                    else
                        await ReportTo(Source, success).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // Errors from notifying the source are swallowed so that the rethrow keeps the
                    // original exception.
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

                // Commit happens only on success. Otherwise disposing the scope rolls back the
                // import.
                if (success)
                {
                    // commit database - dirty entities can safely go too
                    scope.Complete();

                    // cannot suspend distributed cache - because, hey, we could be running on SQLCE
                    // so... just make sure the document cache won't try to rebuild itself while we run
                    PageCacheRefresher.SuspendDocumentCache();
                    // Suspended only after a commit. The finally block in ExecuteAsync resumes
                    // these in the order they were added.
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
            var manifest = await CreateManifestOnSource(SelectEntityTypes, _excludedEntityTypes).ConfigureAwait(false);
            // Any false return before ProcessPackage leaves the target unchanged, because the
            // scope is rolled back.
            if (Token.IsCancellationRequested)
                return false;

            // at this point the source should be locked to our transaction
            // but the target may be concurrently modified

            await NegotiateManifest(manifest, _excludedEntityTypes).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return false;



            // Set entries which have the skipped artifact types to SKIP before validating
            // This ensure if it is a dependency of the thing we need to DEPLOY, that it will
            // still be present when the restore occurs

            foreach (var entry in manifest)
            {
                // we should obviously never skip an entry which will be removed
                // (there shouldn't be any because we're browsing the local environment)

                if (entry.Mode == Manifest.EntryMode.Deploy && _skippedEntityTypes.Contains(entry.Udi.EntityType))
                    entry.Mode = Manifest.EntryMode.Skip;
            }

            // Runs after skipped types are marked Skip, so dependencies on those entries validate
            // as already present.
            await ValidateManifest(manifest, ValidationContext.Restore);

            // create a package with all data
            var package = await CreatePackageOnSource(manifest, SourceEnvironment.Uri).ConfigureAwait(false);
            if (package == null || Token.IsCancellationRequested)
                return false;

            // close the source session because we don't need it anymore
            // unwind session on source, commit changes
            // this is the normal source session unwinding.
            await CloseSessionOn(Source, true, null, true).ConfigureAwait(false);

            // From here on, failures report to the source and do not close its session a second
            // time.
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
