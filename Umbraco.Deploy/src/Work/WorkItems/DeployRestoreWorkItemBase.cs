using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Work.Mismatch;
using MismatchDetails = Umbraco.Deploy.Exceptions.SchemaMismatchException.MismatchDetails;

namespace Umbraco.Deploy.Work.WorkItems
{
    /// <summary>
    /// Provides a base class for work items that restore entities from a source environment
    /// to a target environment, via a manifest and a package.
    /// </summary>
    public abstract class DeployRestoreWorkItemBase : LoggingWorkItemBase
    {
        private readonly ISignatureService _signatureService;
        private readonly ILogger _logger;
        private readonly IResolveSchemaMismatch _resolveSchemaMismatchService;

        private readonly Connectors.ServiceConnectors.IServiceConnectorFactory _serviceConnectorFactory;
        private readonly ICurrentEnvironmentInfo _currentEnvironmentInfo;

        /// <summary>
        /// Gets or sets the list of entity types that can be deployed. 
        /// </summary>
        public IList<string> DeployableEntityTypes { get; set; } = new List<string>();

        /// <summary>
        /// The source environment.
        /// </summary>
        protected IUmbracoEnvironment Source;

        /// <summary>
        /// The target environment.
        /// </summary>
        protected IUmbracoEnvironment Target;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeployRestoreWorkItemBase"/> class.
        /// </summary>
        protected DeployRestoreWorkItemBase(ILogger logger, IResolveSchemaMismatch resolveSchemaMismatchService, ISignatureService signatureService, Connectors.ServiceConnectors.IServiceConnectorFactory serviceConnectorFactory,
            ICurrentEnvironmentInfo currentEnvironmentInfo)
            : base(logger)
        {
            _logger = logger;
            _resolveSchemaMismatchService = resolveSchemaMismatchService;
            _signatureService = signatureService;
            _serviceConnectorFactory = serviceConnectorFactory;
            _currentEnvironmentInfo = currentEnvironmentInfo;
        }

        /// <summary>
        /// Initializes the work item.
        /// </summary>
        protected void Initialize(IWorkContext context, IUmbracoEnvironment source, IUmbracoEnvironment target, CancellationToken token)
        {
            base.Initialize(context, token);

            Source = source;
            Target = target;

            Timer = Stopwatch.StartNew();
        }

        /// <summary>
        /// Notifies that the task is complete.
        /// </summary>
        public override void TaskComplete()
        {
            base.TaskComplete();
            // Clears both environment references once the task finishes, so RemoteUrl returns null
            // afterwards and the environments are not held by a completed work item.
            Source = Target = null;
        }

        /// <summary>
        /// Gets the url of the remote environment.
        /// </summary>
        public Uri RemoteUrl
        {
            get
            {
                // Source is checked first, so when both environments are remote the source URL
                // wins; when neither is remote the result is null.
                var remoteEnv = Source as RemoteUmbracoEnvironment;
                if (remoteEnv != null) return remoteEnv.Environment.Uri;
                remoteEnv = Target as RemoteUmbracoEnvironment;
                return remoteEnv?.Environment.Uri;
            }
        }

        /// <summary>
        /// Creates a manifest on the source environment.
        /// </summary>
        /// <param name="entityTypes">Types of entities to manifest.</param>
        /// <param name="exclude">String identifier in object type to exclude.</param>
        /// <returns>The manifest.</returns>
        protected async Task<Manifest> CreateManifestOnSource(IEnumerable<string> entityTypes, IEnumerable<string> exclude)
        {
            Report("Create manifest on source", 20);
            Timer.Restart();
            // Each entity type becomes a root UDI range covering the root and all its descendants,
            // so a type name such as "document" selects the whole tree of that type.
            var ranges = entityTypes.Select(x => new UdiRange(Udi.Create(x), "this-and-descendants"));
            var manifest = await Source.CreateManifestAsync(Id, ranges, exclude, Token).ConfigureAwait(false);
            ReportTimer();

            LogCreatedManifest(manifest);

            // WorkCount is always the size of the initial manifest, before negotiation adds or
            // removes entries.
            WorkCount = manifest.Count;

            return manifest;
        }

        /// <summary>
        /// Creates a manifest on the source environment.
        /// </summary>
        /// <param name="items">UDIs to create the manifest for.</param>
        /// <param name="exclude">String identifier in object type to exclude.</param>
        /// <param name="batchIndex">The batch index (if any).</param>
        /// <param name="numberOfBatches">The number of batches (if any).</param>
        /// <returns>The manifest.</returns>
        protected async Task<Manifest> CreateManifestOnSource(IEnumerable<UdiWithOptions> items, IEnumerable<string> exclude, int? batchIndex, int? numberOfBatches)
        {
            Report("Create manifest on source", batchIndex, numberOfBatches, 20);
            Timer.Restart();
            Manifest manifest;
            // Only environments that understand per-item options receive the options; any other
            // environment gets the bare UDIs, so the options are dropped there.
            if (Source is IUmbracoEnvironmentWithOptionsAwareManifest environmentWithManifestOptions)
            {
                manifest = await environmentWithManifestOptions.CreateManifestAsync(Id, items, exclude, Token).ConfigureAwait(false);
            }
            else
            {
                manifest = await Source.CreateManifestAsync(Id, items.Select(x => x.Udi), exclude, Token).ConfigureAwait(false);
            }

            ReportTimer();

            // An empty manifest is not logged, but WorkCount is still set to zero below.
            if (manifest.Count > 0)
            {
                LogCreatedManifest(manifest);
            }

            WorkCount = manifest.Count;

            return manifest;
        }

        /// <summary>
        /// Creates a manifest on the source environment.
        /// </summary>
        /// <param name="udis">Udis of entities to manifest.</param>
        /// <param name="exclude">String identifier in object type to exclude.</param>
        /// <returns>The manifest.</returns>
        protected async Task<Manifest> CreateManifestOnSource(IEnumerable<Udi> udis, IEnumerable<string> exclude)
        {
            Report("Create manifest on source", 20);
            Timer.Restart();
            var manifest = await Source.CreateManifestAsync(Id, udis, exclude, Token).ConfigureAwait(false);
            ReportTimer();

            if (manifest.Count > 0)
            {
                LogCreatedManifest(manifest);
            }

            WorkCount = manifest.Count;

            return manifest;
        }

        /// <summary>
        /// Creates a manifest on the source environment.
        /// </summary>
        /// <param name="ranges">Ranges of entities to manifest.</param>
        /// <param name="exclude">String identifier in object type to exclude.</param>
        /// <returns>The manifest.</returns>
        protected async Task<Manifest> CreateManifestOnSource(IEnumerable<UdiRange> ranges, IEnumerable<string> exclude)
        {
            Report("Create manifest on source", 20);
            Timer.Restart();
            var manifest = await Source.CreateManifestAsync(Id, ranges, exclude, Token).ConfigureAwait(false);
            ReportTimer();

            if (manifest.Count > 0)
            {
                LogCreatedManifest(manifest);
            }
            WorkCount = manifest.Count;

            return manifest;
        }

        private void LogCreatedManifest(Manifest manifest)
        {
            AppendLogLine();
            AppendLogLine("INITIAL MANIFEST:");
            manifest.ToText(LogBuilder);
            AppendLogLine();

            _logger.Info<DeployRestoreWorkItemBase>("Initial manifest {Manifest}.",manifest.ToText());
        }

        /// <summary>
        /// Negotiates a manifest.
        /// </summary>
        /// <remarks>
        /// <para>Review, refine and iterate until we have a final manifest.</para>
        /// </remarks>
        protected async Task NegotiateManifest(Manifest manifest, IEnumerable<string> exclude, int? batchIndex = null, int? numberOfBatches = null)
        {
            // Each pass is one review on the target followed by one update on the source; the
            // counter is checked after the increment, so the exception is thrown during the
            // fiftieth unfinished pass, which stops two environments that never agree from looping
            // forever.
            const int maxLoop = 48;
            var loop = 0;
            while (true)
            {
                // review manifest on target (against current state)
                Report("Review manifest on target", batchIndex, numberOfBatches, 25);
                Timer.Restart();
                // Review and update both change the manifest in place, so the same instance
                // carries the state from one side to the other on every pass.
                await Target.ReviewManifestAsync(Id, manifest, Token).ConfigureAwait(false);
                ReportTimer();
                // Cancellation returns without throwing, so the caller gets a manifest that may
                // not be Ready and must check the token itself.
                if (Token.IsCancellationRequested) return;

                AppendLogLine();
                AppendLogLine("REVIEWED MANIFEST:");
                manifest.ToText(LogBuilder);
                AppendLogLine();
                _logger.Info<DeployRestoreWorkItemBase>("Reviewed manifest {Manifest}.", manifest.ToText());

                // break if ready
                if (manifest.Ready) break;

                // update manifest on source (against reviewed state)
                Report("Update manifest on source", batchIndex, numberOfBatches, -1);
                Timer.Restart();
                await Source.UpdateManifestAsync(Id, manifest, exclude, Token).ConfigureAwait(false);
                ReportTimer();
                if (Token.IsCancellationRequested) return;

                AppendLogLine();
                AppendLogLine("UPDATED MANIFEST:");
                manifest.ToText(LogBuilder);
                AppendLogLine();
                _logger.Info<DeployRestoreWorkItemBase>("Updated manifest {Manifest}.", manifest.ToText());

                // break if ready
                if (manifest.Ready) break;

                // The counter is checked only after both sides have had a turn, so a manifest that
                // becomes Ready on either side never reaches this check.
                if (loop++ > maxLoop) // safety
                    throw new InvalidOperationException("Oops: too many iterations?");
            }
        }

        /// <summary>
        /// Validates a manifest.
        /// </summary>
        /// <remarks>
        /// <para>Validating ensures that entities can be deployed.</para>
        /// </remarks>
        protected async Task ValidateManifest(Manifest manifest, ValidationContext validationContext)
        {
            // ignore if empty
            if (DeployableEntityTypes is null || DeployableEntityTypes.Count == 0)
                return;

            // Only entries in Deploy mode are tested; an entry is undeployable when its entity
            // type is missing from DeployableEntityTypes.
            var undeployable = manifest.Where(x => x.Mode == Manifest.EntryMode.Deploy && DeployableEntityTypes.Contains(x.Udi.EntityType) == false).ToArray();
            if (undeployable.Any())
            {
                var mismatches = new List<MismatchDetails>();
                foreach (var entry in undeployable)
                {
                    // get the source artifact - must not fail
                    var sourceArtifact = Source.GetArtifact(Id, entry.Udi);
                    // A Deploy entry with no artifact on the source is treated as corrupt state
                    // rather than a mismatch, so validation stops here instead of collecting it.
                    if (sourceArtifact == null)
                        throw new EnvironmentException($"Manifest contains {entry.Udi} but it does not exist on source. This usually indicates that source signatures cache is corrupt.");

                    // get the destination artifact - may be null
                    var destArtifact = Target.GetArtifact(Id, entry.Udi);

                    var connector = _serviceConnectorFactory.GetConnector(entry.Udi.EntityType);
                    var diffs = new List<Difference>();

                    // The comparison may leave diffs empty; a null target artifact is allowed and
                    // handled just below.
                    connector.Compare(sourceArtifact, destArtifact, diffs);

                    var mismatch = new MismatchDetails
                    {
                        Udi = entry.Udi,
                        Name = sourceArtifact.Name,
                        Alias = sourceArtifact.Alias,
                        Differences = diffs
                    };

                    // Test if this is because the item is missing on the target
                    if (mismatch.Differences.Count == 0 && destArtifact is null)
                    {
                        // With no differences and no target artifact there would be nothing to
                        // show the user, so a single explicit reason is added.
                        mismatch.Differences.Add(new Difference("Does not exist in target environment."));
                    }

                    mismatches.Add(mismatch);
                }

                // When the automatic resolution succeeds, validation returns without throwing; if
                // it fails or cannot run, the same mismatches fall through to the exceptions
                // below.
                if (ShouldDeploySchemaFiles)
                {
                    Report($"Mismatches between {Source.Environment.Name} and {Target.Environment.Name} was found, trying to resolve conflicts", -1);
                    var outcome = await ResolveMismatches(mismatches);
                    if (outcome != null)
                    {
                        if (outcome.DidSucceed)
                        {
                            // Reports the collected mismatches as well, so the caller can see what
                            // was resolved even though the work goes on.
                            Report("mismatch",-1,mismatches);
                            return;
                        }
                        _logger.Warn<DeployRestoreWorkItemBase>(outcome.ErrorMessage);
                    }
                }

                // Dependencies are looked up against every Deploy entry, not only the mismatched
                // ones, and are attached to the exception for display.
                var sources = _signatureService.GetSourceDependencies(mismatches, manifest.Where(x => x.Mode == Manifest.EntryMode.Deploy).Select(x => x.Udi)).ToList();
                // Only the exception type differs between restore and deploy, so callers can tell
                // the two contexts apart.
                if (validationContext == ValidationContext.Restore)
                {
                    throw new RestoreSchemaMismatchException("Schema mismatch between environments. See 'Mismatches' for details.", mismatches, sources);
                }

                // On a Deploy operation, always throw a DeploySchemaMismatchException
                throw new DeploySchemaMismatchException("Schema mismatch between environments. See 'Mismatches' for details.", mismatches, sources);
            }
        }

        private async Task<MismatchResult> ResolveMismatches(IEnumerable<MismatchDetails> mismatches)
        {
            // Opt out if service is unavailable
            if (!_resolveSchemaMismatchService.CanResolveMismatches)
                return null;

            // The resolver receives the UDIs as URI strings, not as Udi objects.
            var fixable = mismatches.Select(mismatch => mismatch.Udi.UriValue.ToString());
            var context = new WorkAuditContext(OwnerName, OwnerEmail, Source.Environment, Target.Environment);
            return await _resolveSchemaMismatchService.ResolveMismatches(fixable, context);

        }

        /// <summary>
        /// Creates a package on the source environment.
        /// </summary>
        /// <param name="manifest">The manifest.</param>
        /// <param name="fileSourceInfos">The file source information.</param>
        /// <param name="batchIndex">The batch index (if any).</param>
        /// <param name="numberOfBatches">The number of batches (if any).</param>
        /// <returns>The package.</returns>
        protected async Task<Package> CreatePackageOnSource(Manifest manifest, Uri fileSourceInfos, int? batchIndex = null, int? numberOfBatches = null)
        {
            Report("Create package on source", batchIndex, numberOfBatches, 30);
            Timer.Restart();
            var package = await Source.CreatePackageAsync(Id, manifest, Token).ConfigureAwait(false);
            ReportTimer();

            // On cancellation the package is dropped and null is returned, so callers must check
            // for null before processing.
            if (Token.IsCancellationRequested) return null;

            AppendLogLine();
            AppendLogLine("PACKAGE:");
            package.ToText(LogBuilder);
            AppendLogLine();
            _logger.Info<DeployRestoreWorkItemBase>("Package {Package}", package.ToText());
            AppendLogLine("ARTIFACTS:");
            package.ArtifactsWithOptions.Select(x => x.Artifact).ToText(LogBuilder);
            AppendLogLine();
            _logger.Info<DeployRestoreWorkItemBase>("Artifacts {Artifacts}", package.Artifacts.ToText());

            // assign the artifact source information
            package.FileSourceInfos = fileSourceInfos;

            // ProcessCount counts the artifacts in the package, which can differ from WorkCount,
            // the size of the initial manifest.
            ProcessCount = package.ArtifactsWithOptions.Count();

            return package;
        }

        /// <summary>
        /// Processes a package on the target environment.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <param name="batchIndex">The batch index (if any).</param>
        /// <param name="numberOfBatches">The number of batches (if any).</param>
        protected async Task ProcessPackage(Package package, int? batchIndex = null, int? numberOfBatches = null)
        {
            // An empty package never reaches the target; progress still moves to 60 so the
            // reported stage matches a processed package.
            if (package.ArtifactsWithOptions.Any() == false)
            {
                Report("Empty package", 60);
                return;
            }

            Report("Process package on target", batchIndex, numberOfBatches, 35);
            Timer.Restart();

            await Target.ProcessPackageAsync(Id, package, Token).ConfigureAwait(false);
            ReportTimer();
        }

        /// <summary>
        /// Starts a new session on the specified environment.
        /// </summary>
        protected async Task GetSessionOn(IUmbracoEnvironment env, int? batchIndex = null, int? numberOfBatches = null)
        {
            Report("Get remote session", batchIndex, numberOfBatches, -1);
            Timer.Restart();

            // get a session
            await env.BeginSessionAsync(Id, Token).ConfigureAwait(false);

            ReportTimer();
        }

        protected async Task ReportTo(IUmbracoEnvironment env, bool complete, Exception exception = null)
        {
            Report((complete ? "Complete" : "Abort") + " remote session", 80);
            Timer.Restart();

            if (complete)
            {
                // When running hosted nothing is sent, in both the complete and the abort branch;
                // only non-hosted runs send their counts and duration.
                if (_currentEnvironmentInfo.IsRunningHosted == false)
                {
                    var infos = new CompleteInfos(Id, GetType().ToString(), _currentEnvironmentInfo.Name, WorkCount, ProcessCount, Duration);
                    await env.ReportAsync(Id, infos, Token).ConfigureAwait(false);
                }
            }
            else
            {
                if (_currentEnvironmentInfo.IsRunningHosted == false)
                {
                    var infos = new FailInfos(Id, GetType().ToString(), _currentEnvironmentInfo.Name, exception, WorkCount, ProcessCount, Duration);
                    await env.ReportAsync(Id, infos, Token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Closes the session on the specified environment.
        /// </summary>
        protected async Task CloseSessionOn(IUmbracoEnvironment env, bool complete, Exception exception = null, bool silent = false, int? batchIndex = null, int? numberOfBatches = null)
        {
            Report((complete ? "Complete" : "Abort") + " remote session", batchIndex, numberOfBatches, 80);
            Timer.Restart();

            if (complete)
            {
                // The non-short-circuit | evaluates both operands; either one set picks the
                // overload without completion details.
                if (_currentEnvironmentInfo.IsRunningHosted | silent)
                {
                    await env.CompleteSessionAsync(Id, Token).ConfigureAwait(false);
                }
                else
                {
                    var infos = new CompleteInfos(Id, GetType().ToString(), _currentEnvironmentInfo.Name, WorkCount, ProcessCount, Duration);
                    await env.CompleteSessionAsync(Id, infos, Token).ConfigureAwait(false);
                }
            }
            else
            {
                if (_currentEnvironmentInfo.IsRunningHosted | silent)
                {
                    await env.AbortSessionAsync(Id, Token).ConfigureAwait(false);
                }
                else
                {
                    var infos = new FailInfos(Id, GetType().ToString(), _currentEnvironmentInfo.Name, exception,WorkCount, ProcessCount, Duration);
                    await env.AbortSessionAsync(Id, infos, Token).ConfigureAwait(false);
                }
            }

            ReportTimer();
        }

        /// <summary>
        /// Returns the exception instead of throwing it, or null on success, so a caller can run
        /// cleanup steps in a row and inspect failures afterwards.
        /// </summary>
        protected Exception TryCatch(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                return e;
            }

            return null;
        }

        public enum ValidationContext
        {
            Restore,
            Deploy
        }
    }
}
