/*
 * Runs a deployment from this environment to a remote target. It opens a session on the target,
 * builds a manifest of the requested items, negotiates it with the target, re-marks skipped types,
 * and validates it. It then decides whether the target pulls files from SourceUrl or the source
 * pushes them, packages the artifacts, processes the package and closes the target session. When a
 * batch size is set and the item count exceeds it, the whole sequence runs once per consecutive
 * batch, each batch with its own session. Scheduled publishing is suspended while the package is
 * built. On failure, the target session is closed as failed before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Scoping;
using Umbraco.Core.Services;
using Umbraco.Core.Sync;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Persistence;
using Umbraco.Deploy.Work.Mismatch;
using Umbraco.Web.Suspendable;

namespace Umbraco.Deploy.Work.WorkItems
{
    /// <summary>
    /// This work item orchestrates a Source-initiated deployment.
    /// </summary>
    public class SourceDeployWorkItem : DeployRestoreWorkItemBase
    {
        // The init and net-copy steps are the same as the ones for DeployArtifactsWorkItem,
        // but may be completely different in the future = keep them separated.

        private readonly CurrentEnvironment _environment;
        /// <summary>
        /// Supplies the scope that wraps session setup and packaging in ExecuteAsyncSub.
        /// </summary>
        private readonly IDeployScopeProvider _deployScopeProvider;
        /// <summary>
        /// Decides which artifacts are uploaded as files when the source has to push them.
        /// </summary>
        private readonly IFileTypeCollection _fileTypes;
        private readonly ILogger _logger;
        /// <summary>
        /// Entity types whose Deploy entries are turned into Skip after negotiation; the target
        /// does not know about them.
        /// </summary>
        private readonly IList<string> _skippedEntityTypes;
        /// <summary>
        /// Passed to both manifest creation and manifest negotiation.
        /// </summary>
        private readonly IList<string> _excludedEntityTypes;
        /// <summary>
        /// Null disables batching; otherwise it is the largest number of items sent per batch.
        /// </summary>
        private readonly int? _batchSize;

        /// <summary>
        /// Wraps each Udi in a UdiWithOptions and delegates to the next constructor.
        /// </summary>
        [Obsolete("Please use the constructor taking a list of UdiWithCultures. This constructor will be removed in a future version.")]
        public SourceDeployWorkItem(CurrentEnvironment environment,
            IDeployScopeProvider deployScopeProvider,
            IFileTypeCollection fileTypes,
            Uri sourceUrl, IEnvironmentInfo targetEnvironment, IEnumerable<Udi> udis,
            IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes,
            ILogger logger, ISignatureService signatureService, Connectors.ServiceConnectors.IServiceConnectorFactory serviceConnectorFactory, IResolveSchemaMismatch schemaMismatchReolver, ICurrentEnvironmentInfo currentEnvironmentInfo)
            : this(environment, deployScopeProvider, fileTypes, sourceUrl, targetEnvironment, udis.Select(x => new UdiWithOptions(x)), deployEntityTypes, skippedEntityTypes, excludedEntityTypes, logger, signatureService, serviceConnectorFactory, schemaMismatchReolver, currentEnvironmentInfo)
        {
            // nothing
        }

        /// <summary>
        /// Passes a null batch size, so items built this way always run as a single batch.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public SourceDeployWorkItem(CurrentEnvironment environment,
            IDeployScopeProvider deployScopeProvider,
            IFileTypeCollection fileTypes,
            Uri sourceUrl,
            IEnvironmentInfo targetEnvironment,
            IEnumerable<UdiWithOptions> items,
            IEnumerable<string> deployEntityTypes,
            IEnumerable<string> skippedEntityTypes,
            IEnumerable<string> excludedEntityTypes,
            ILogger logger,
            ISignatureService signatureService,
            Connectors.ServiceConnectors.IServiceConnectorFactory serviceConnectorFactory,
            IResolveSchemaMismatch schemaMismatchReolver,
            ICurrentEnvironmentInfo currentEnvironmentInfo)
            : this(environment, deployScopeProvider, fileTypes, sourceUrl, targetEnvironment, items, deployEntityTypes, skippedEntityTypes, excludedEntityTypes, logger, signatureService, serviceConnectorFactory, schemaMismatchReolver, currentEnvironmentInfo, null)
        {
            // nothing
        }

        public SourceDeployWorkItem(CurrentEnvironment environment,
            IDeployScopeProvider deployScopeProvider,
            IFileTypeCollection fileTypes,
            Uri sourceUrl,
            IEnvironmentInfo targetEnvironment,
            IEnumerable<UdiWithOptions> items,
            IEnumerable<string> deployEntityTypes,
            IEnumerable<string> skippedEntityTypes,
            IEnumerable<string> excludedEntityTypes,
            ILogger logger,
            ISignatureService signatureService,
            Connectors.ServiceConnectors.IServiceConnectorFactory serviceConnectorFactory,
            IResolveSchemaMismatch schemaMismatchReolver,
            ICurrentEnvironmentInfo currentEnvironmentInfo,
            int? batchSize)
            : base(logger, schemaMismatchReolver, signatureService, serviceConnectorFactory, currentEnvironmentInfo)
        {
            _environment = environment;
            _deployScopeProvider = deployScopeProvider;
            _fileTypes = fileTypes;
            _logger = logger;
            SourceUrl = sourceUrl;
            TargetEnvironment = targetEnvironment;
            Items = items;
            // ToList copies each sequence once, so later reads do not re-run the caller's query.
            DeployableEntityTypes = deployEntityTypes.ToList();
            _skippedEntityTypes = skippedEntityTypes.ToList();
            _excludedEntityTypes = excludedEntityTypes.ToList();
            _batchSize = batchSize;
        }

        public Uri SourceUrl { get; }

        public IEnvironmentInfo TargetEnvironment { get; }

        [Obsolete("Please use the Items property. This property will be removed in a future version.")]
        public IEnumerable<Udi> Udis => Items.Select(x => x.Udi);

        /// <summary>
        /// Enumerated several times: once for Count and then once per batch through Skip and Take.
        /// </summary>
        public IEnumerable<UdiWithOptions> Items { get; }

        // <remarks>
        //  May throw if any of the steps throws.
        // </remarks>
        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();

            Initialize(context, _environment, new RemoteUmbracoEnvironment(TargetEnvironment), token);

            // chunk transfer if required
            if (_batchSize.HasValue)
            {
                var itemCount = Items.Count();
                // Batching applies only when the count is strictly greater, so exactly batchSize
                // items run as one batch.
                if (itemCount > _batchSize.Value)
                {
                    // Rounds up so the last partial batch is included. Example: 1201 items with a
                    // batch size of 500 give 3 batches, covering items 0–499, 500–999 and
                    // 1000–1200.
                    var batches = (int)Math.Ceiling((decimal)itemCount / _batchSize.Value);
                    Report($"Number of items exceeds the configured batch size, chunking transfer into {batches} batches.", 10);
                    for (var i = 0; i < batches; i++)
                    {
                        var itemsForBatch = Items.Skip(i * _batchSize.Value).Take(_batchSize.Value);
                        // Batches run one after another. An exception in one batch stops the later
                        // batches, but earlier batches have already closed their sessions.
                        await ExecuteForItems(itemsForBatch, batchIndex: i, numberOfBatches: batches, token: token).ConfigureAwait(false);
                    }
                }
                else
                {
                    await ExecuteForItems(Items, token).ConfigureAwait(false);
                }
            }
            else
            {
                await ExecuteForItems(Items, token).ConfigureAwait(false);
            }

            AppendLogLine();
            AppendLogLine("DONE.");
            Report("Complete", 90);
        }

        private async Task ExecuteForItems(IEnumerable<UdiWithOptions> items, CancellationToken token)
        {
            await ExecuteForItems(items, null, null, token);
        }

        private async Task ExecuteForItems(IEnumerable<UdiWithOptions> items, int? batchIndex, int? numberOfBatches, CancellationToken token)
        {
            // Resume sits in a finally block, so publishing restarts even when building the
            // package throws.
            ScheduledPublishing.Suspend();

            Package package;
            try
            {
                package = await ExecuteAsyncSub(items, batchIndex, numberOfBatches, token);
            }
            finally
            {
                ScheduledPublishing.Resume();
            }

            try
            {
                // finalize the current local session
                if (package != null && !ReferenceEquals(package, Package.Empty))
                {
                    await ProcessPackage(package, batchIndex, numberOfBatches).ConfigureAwait(false);
                }

                // The session is reported as unsuccessful if cancellation was requested at any
                // point up to here.
                var success = !token.IsCancellationRequested;
                await CloseSessionOn(Target, success, batchIndex: batchIndex, numberOfBatches: numberOfBatches).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Report("Exception!", ex, 80);
                try
                {
                    // Any failure while closing is swallowed, so the original exception is the one
                    // rethrown.
                    await CloseSessionOn(Target, false, ex).ConfigureAwait(false); // else we'd wait until the target timeouts
                }
                catch
                { }

                throw;
            }
        }

        private async Task<Package> ExecuteAsyncSub(IEnumerable<UdiWithOptions> items, int? batchIndex, int? numberOfBatches, CancellationToken token)
        {
            Package package;

            // Complete is reached only when no exception occurs. A throw leaves the scope disposed
            // without being completed. A cancellation still completes it, with a null package.
            using (IScope scope = _deployScopeProvider.CreateDeployScope())
            {
                try
                {
                    // Setup the destination session on the remote target environment
                    await GetSessionOn(Target, batchIndex, numberOfBatches).ConfigureAwait(false);

                    // Cancellation after the target session is opened yields a null package.
                    // ExecuteForItems then closes that session as unsuccessful.
                    if (token.IsCancellationRequested)
                    {
                        package = null;
                    }
                    else
                    {
                        package = await ProceedToPackage(items, batchIndex, numberOfBatches).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    Report("Exception!", ex, 80);
                    try
                    {
                        // Closes the target session right away, so it does not stay open until the
                        // target times out; the outer catch is not reached because the exception
                        // leaves through the finally block only.
                        await CloseSessionOn(Target, false, ex).ConfigureAwait(false); // else we'd wait until the target timeouts
                    }
                    catch
                    { }

                    throw;
                }

                scope.Complete();
                Report("Complete local session", 30);
            }

            return package;
        }

        private async Task<Package> ProceedToPackage(IEnumerable<UdiWithOptions> items, int? batchIndex, int? numberOfBatches)
        {
            // create the manifest
            var manifest = await CreateManifestOnSource(items, _excludedEntityTypes, batchIndex, numberOfBatches).ConfigureAwait(false);

            // Null signals cancellation to the caller, as distinct from Package.Empty, which means
            // there is nothing to deploy.
            if (Token.IsCancellationRequested)
            {
                return null;
            }

            if (manifest.Count == 0)
            {
                Report("Empty manifest", 60);
                return Package.Empty;
            }

            // negotiate the manifest with the target - throws if there are conflicts that we cannot ignore,
            // in which case the local session will autocomplete with failure, and the remote session with
            // failure too due to the lack of Complete() call, see remarks.
            await NegotiateManifest(manifest, _excludedEntityTypes, batchIndex, numberOfBatches).ConfigureAwait(false);

            if (Token.IsCancellationRequested)
            {
                return null;
            }

            // because the target knows nothing about skipped entity types, it would mark the
            // artifacts as Deploy in the negociation - just re-mark them as Skip now
            foreach (Manifest.Entry entry in manifest)
            {
                // Only Deploy entries are changed; entries in any other mode keep the mode the
                // negotiation gave them.
                if (entry.Mode == Manifest.EntryMode.Deploy && _skippedEntityTypes.Contains(entry.Item.Udi.EntityType))
                {
                    entry.Mode = Manifest.EntryMode.Skip;
                }
            }

            // validate the entries - throws if something is wrong, see remarks about rollbacking
            await ValidateManifest(manifest, ValidationContext.Deploy);

            // negotiate files = find out whether target can pull from source
            Report("Negotiate files transfer.", batchIndex, numberOfBatches, 28);
            Uri fileSource;
            // A forced push skips the ping round trip, and the source always uploads the files.
            if (DeployConstants.ForcePushSourceFiles)
            {
                AppendLogLine("Source configured to always push files.");
                _logger.Info<SourceDeployWorkItem>("Source configured to always push files: {ForcePushSourceFiles}.", DeployConstants.ForcePushSourceFiles);
                fileSource = Package.TempFileSource;
            }
            else
            {
                Timer.Restart();
                // Asks the target whether it can reach SourceUrl. If it can, the target pulls
                // files from there; otherwise the temp file source is used and the source pushes.
                var ping = await Target.PingThat(Id, SourceUrl, Token).ConfigureAwait(false);
                ReportTimer();
                fileSource = ping ? SourceUrl : Package.TempFileSource;
                var logLine = ping
                    ? "Target can ping Source, and will pull files."
                    : "Target cannot ping Source, Source must push files.";
                AppendLogLine(logLine);
                _logger.Info<SourceDeployWorkItem>(logLine, ping);
            }

            if (Token.IsCancellationRequested)
            {
                return null;
            }

            // package the local artifacts the target is waiting for = create the zips
            var package = await CreatePackageOnSource(manifest, fileSource).ConfigureAwait(false);
            // A null package from packaging is handled like a cancellation.
            if (package == null || Token.IsCancellationRequested)
            {
                return null;
            }

            // if the file source is temp, then push files
            if (fileSource == Package.TempFileSource)
            {
                // Only artifacts with a StringUdi whose entity type is a known file type are
                // uploaded; all other artifacts travel inside the package.
                var udis = package.ArtifactsWithOptions.Where(x => x.Artifact.Udi is StringUdi && _fileTypes.Contains(x.Artifact.Udi.EntityType))
                    .Select(x => (StringUdi)x.Artifact.Udi)
                    .ToArray();

                // Reported even when there are no files. The count picks the wording: 1 gives
                // "Transfer 1 file.", and 0 or 3 give "files".
                Report($"Transfer {udis.Length} file{(udis.Length == 1 ? "" : "s")}.", batchIndex, numberOfBatches, 32);
                if (udis.Length > 0)
                {
                    Timer.Restart();
                    // The target's request size limit is read first and passed to the upload along
                    // with the file types.
                    var maxRequestLength = await Target.GetMaxRequestLengthAsync(Token).ConfigureAwait(false);
                    await Target.UploadFilesAsync(Id, udis, _fileTypes, maxRequestLength, Token).ConfigureAwait(false);
                    ReportTimer();
                }
            }

            if (Token.IsCancellationRequested)
            {
                return null;
            }

            // Reaching here means the manifest was validated, the files are in place for the
            // chosen source, and no cancellation was seen.
            return package;
        }
    }
}
