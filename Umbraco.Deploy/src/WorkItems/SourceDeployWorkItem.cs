/*
 * Pushes a selected set of items from this local environment to a remote target. ExecuteAsync
 * initializes the base with the local environment as source and a RemoteUmbracoEnvironment for
 * TargetUrl as target. With scheduled publishing suspended, it opens a session on the target and
 * builds a package inside a local deploy scope. After publishing resumes, a non-empty package is
 * processed and the target session is closed, reporting failure on cancellation or error.
 * ProceedToPackage builds, negotiates and validates the manifest, and decides whether the target
 * pulls files or the source uploads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Web.Suspendable;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Work;
using Umbraco.Core.Scoping;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.WorkItems
{
    public class SourceDeployWorkItem : DeployRestoreWorkItemBase
    {
        private readonly LocalUmbracoEnvironment _environment;
        private readonly DatabaseContext _databaseContext;
        private readonly IFileTypeCollection _fileTypes;
        private readonly IList<string> _skippedEntityTypes;
        private readonly IList<string> _excludedEntityTypes;

        public SourceDeployWorkItem(LocalUmbracoEnvironment environment, DatabaseContext databaseContext, IFileTypeCollection fileTypes, Uri sourceUrl, Uri targetUrl, IEnumerable<Udi> udis, IEnumerable<string> deployEntityTypes, IEnumerable<string> skippedEntityTypes, IEnumerable<string> excludedEntityTypes, ILogger logger)
            : base(logger)
        {
            _environment = environment;
            _databaseContext = databaseContext;
            _fileTypes = fileTypes;
            SourceUrl = sourceUrl;
            TargetUrl = targetUrl;
            Udis = udis;
            // The entity type sequences are copied with ToList, so later changes to the sequences
            // passed in do not affect this item.
            DeployableEntityTypes = deployEntityTypes.ToList();
            _skippedEntityTypes = skippedEntityTypes.ToList();
            _excludedEntityTypes = excludedEntityTypes.ToList();
        }

        public Uri SourceUrl { get; }
        public Uri TargetUrl { get; }
        public IEnumerable<Udi> Udis { get; }

        public override async Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();

            Initialize(context, _environment, new RemoteUmbracoEnvironment(TargetUrl), token);

            // assuming we can stop the world in this environment, we need to suspend some
            // well-behaving core services that would try to do too much work while we're
            // deploying.
            ScheduledPublishing.Suspend();
            // The package is null when packaging stopped early, and Package.Empty marks an empty
            // manifest; neither is processed.
            Package package;
            try
            {
                package = await ExecuteAsyncSub(context, token);
            }
            finally
            {
                ScheduledPublishing.Resume();
            }
            // A failure inside ExecuteAsyncSub has already closed the target session and
            // propagates past this block, so the target session is closed only once either way.
            try
            {
                if (package != null && !ReferenceEquals(package, Umbraco.Deploy.Core.Package.Empty)) await ProcessPackage(package).ConfigureAwait(false);
                // Success reflects only cancellation, so a null package without cancellation still
                // closes the session as successful.
                var success = !token.IsCancellationRequested;
                await CloseSessionOn(Target, success, null).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Report("Exception!", 80);
                try
                {
                    await CloseSessionOn(Target, false, e).ConfigureAwait(false);
                }
                catch
                {
                    /* bah*/
                }
                throw;
            }

            AppendLogLine();
            AppendLogLine("DONE.");

            Report("Complete", 90);
        }

        private async Task<Package> ExecuteAsyncSub(IWorkContext context, CancellationToken token)
        {
            Package package;
            // The local deploy scope is completed only after the package has been created without
            // an exception; an exception leaves it uncompleted when it is disposed.
            using (var scope = _databaseContext.CreateDeployScope(false))
            {
                try
                {
                    await GetSessionOn(Target).ConfigureAwait(false);
                    package = token.IsCancellationRequested ? null : await ProceedToPackage().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Report("Exception!", 80);
                    try
                    {
                        await CloseSessionOn(Target, false, e).ConfigureAwait(false);
                    }
                    catch
                    {
                        /* bah */
                    }
                    throw;
                }

                scope.Complete();

                Report("Complete local session", 30);
            }

            return package;
        }

        private async Task<Package> ProceedToPackage()
        {
            // create a manifest of everything we want to push
            var manifest = await CreateManifestOnSource(Udis, _excludedEntityTypes).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return null;

            // An empty manifest returns Package.Empty rather than null. ExecuteAsync treats it as
            // nothing to process but still closes the session as successful.
            if (manifest.Count == 0)
            {
                Report("Empty manifest", 60);
                return Package.Empty;
            }

            // negotiate the manifest
            // avoid pushing stuff that has not changed
            await NegotiateManifest(manifest, _excludedEntityTypes).ConfigureAwait(false);
            if (Token.IsCancellationRequested)
                return null;

            // those entries will be skipped
            foreach (var entry in manifest)
                if (entry.Mode == Manifest.EntryMode.Deploy && _skippedEntityTypes.Contains(entry.Udi.EntityType))
                    entry.Mode = Manifest.EntryMode.Skip;

            // validate the manifest so we're ready to push it
            ValidateManifest(manifest, ValidationContext.Deploy);

            Report("Negotiate files transfer.", 28);

            // negotiate how to push files: fetch, push or what
            Uri fileSource;
            // fileSource is either SourceUrl, meaning the target pulls files itself, or
            // Package.TempFileSource, meaning this side uploads them below.
            if (DeployConstants.ForcePushSourceFiles)
            {
                AppendLogLine("Source configured to always push files.");
                fileSource = Package.TempFileSource;
            }
            else
            {
                Timer.Restart();
                // The target is asked whether it can reach SourceUrl, and only a successful ping
                // lets it pull.
                var targetCanPingSource = await Target.PingThat(Id, SourceUrl, Token).ConfigureAwait(false);
                ReportTimer();
                fileSource = targetCanPingSource ? SourceUrl : Package.TempFileSource;
                AppendLogLine(targetCanPingSource ? "Target can ping Source, and will pull files" : "Target cannot ping Source, Source must push files");
            }
            if (Token.IsCancellationRequested)
                return null;

            // create a package of everything we want to push
            var package = await CreatePackageOnSource(manifest, fileSource).ConfigureAwait(false);
            if (package == null || Token.IsCancellationRequested)
                return null;

            // push files
            if (fileSource == Package.TempFileSource)
            {
                // Only artifacts with a StringUdi whose entity type is in the configured file
                // types are selected for upload.
                var udis = package.Artifacts
                    .Where(x => x.Udi is StringUdi && _fileTypes.Contains(x.Udi.EntityType))
                    .Select(x => (StringUdi)x.Udi)
                    .ToArray();

                // For example, one file reports "Transfer 1 file." and three report "Transfer 3
                // files."; zero reports "Transfer 0 files." and skips the upload.
                Report($"Transfer {udis.Length} file{(udis.Length == 1 ? "" : "s")}.", 32);

                if (udis.Length > 0)
                {
                    Timer.Restart();
                    // The target's maximum request length is fetched first and passed to
                    // UploadFilesAsync.
                    var maxRequestLength = await Target.GetMaxRequestLengthAsync(Token).ConfigureAwait(false);
                    await Target.UploadFilesAsync(Id, udis, _fileTypes, maxRequestLength, Token).ConfigureAwait(false);
                    ReportTimer();
                }
            }

            if (Token.IsCancellationRequested)
                return null;

            return package;
        }
    }
}
