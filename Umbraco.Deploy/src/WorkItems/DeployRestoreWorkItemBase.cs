/*
 * Drives the source and target environments through the shared steps of a deploy or restore, where
 * the source builds a manifest and the target reviews it. NegotiateManifest then passes the
 * manifest back and forth until it is ready, ValidateManifest checks it against the allowed entity
 * types, the source packs the artifacts and the target processes the package. Source and Target
 * are set by Initialize and cleared by TaskComplete, so the work methods must run between those
 * two calls. Each step reports progress, restarts the shared Timer and writes the current manifest
 * or package to the log. Session helpers open, report to and close sessions on an environment,
 * sending completion or failure details only when not running on Cloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Deploy.Cloud;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Diagnostics;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.WorkItems
{
    public abstract class DeployRestoreWorkItemBase : LoggingWorkItemBase
    {
        protected DeployRestoreWorkItemBase(Umbraco.Core.Logging.ILogger logger)
            : base(logger)
        { }

        /// <summary>
        /// Every work method dereferences these, so they are only usable after Initialize and
        /// before TaskComplete, which nulls both.
        /// </summary>
        protected IUmbracoEnvironment Source;
        protected IUmbracoEnvironment Target;

        /// <summary>
        /// Only chooses which schema mismatch exception ValidateManifest throws.
        /// </summary>
        public enum ValidationContext : int
        {
            Restore = 0,
            Deploy = 1
        }

        /// <summary>
        /// A null or empty list turns ValidateManifest into a no-op; otherwise only these entity
        /// types may be deployed.
        /// </summary>
        public IList<string> DeployableEntityTypes { get; set; } = new List<string>();

        #region Initialize

        protected void Initialize(IWorkContext context, IUmbracoEnvironment source, IUmbracoEnvironment target, CancellationToken token)
        {
            // Base initialization runs before the environments are stored, and the stopwatch is
            // started last, so timing begins once setup is done.
            Initialize(context, token);
            Source = source;
            Target = target;

            Timer = System.Diagnostics.Stopwatch.StartNew();
        }

        public override void TaskComplete()
        {
            base.TaskComplete();
            // Drops the environment references so the completed item does not hold them; any later
            // work call would hit null.
            Source = Target = null;
        }

        public Uri RemoteUrl
        {
            get
            {
                // Source wins when both are remote; null when neither is remote.
                if (Source is RemoteUmbracoEnvironment remoteSource)
                    return remoteSource.RemoteUrl;
                if (Target is RemoteUmbracoEnvironment remoteTarget)
                    return remoteTarget.RemoteUrl;
                return null;
            }
        }

        #endregion

        #region Work -- Deploy and Restore

        protected async Task<Core.Manifest> CreateManifestOnSource(IEnumerable<string> entityTypes, IEnumerable<string> exclude)
        {
            Report("Create manifest on source", 20);
            Timer.Restart();
            // Each entity type becomes a root Udi with a "this-and-descendants" range, so the
            // whole tree of that type is requested.
            var ranges = entityTypes.Select(x => new UdiRange(Umbraco.Core.Udi.Create(x), "this-and-descendants"));
            var manifest = await Source.CreateManifestAsync(Id, ranges, exclude, Token).ConfigureAwait(false);
            ReportTimer();
            // Unlike the Udi and range overloads, this one logs the manifest even when it is
            // empty.
            AppendLogLine();
            AppendLogLine("INITIAL MANIFEST:");
            manifest.ToText(LogBuilder);
            AppendLogLine();
            // WorkCount is the size of the initial manifest, before negotiation may change
            // entries.
            WorkCount = manifest.Count;
            return manifest;
        }

        protected async Task<Core.Manifest> CreateManifestOnSource(IEnumerable<Umbraco.Core.Udi> udis, IEnumerable<string> exclude)
        {
            Report("Create manifest on source", 20);
            Timer.Restart();
            var manifest = await Source.CreateManifestAsync(Id, udis, exclude, Token).ConfigureAwait(false);
            ReportTimer();
            // An empty manifest is not logged.
            if (manifest.Count > 0)
            {
                AppendLogLine();
                AppendLogLine("INITIAL MANIFEST:");
                manifest.ToText(LogBuilder);
                AppendLogLine();
            }
            WorkCount = manifest.Count;
            return manifest;
        }

        protected async Task<Core.Manifest> CreateManifestOnSource(IEnumerable<UdiRange> ranges, IEnumerable<string> exclude)
        {
            Report("Create manifest on source", 20);
            Timer.Restart();
            var manifest = await Source.CreateManifestAsync(Id, ranges, exclude, Token).ConfigureAwait(false);
            ReportTimer();
            if (manifest.Count > 0)
            {
                AppendLogLine();
                AppendLogLine("INITIAL MANIFEST:");
                manifest.ToText(LogBuilder);
                AppendLogLine();
            }
            WorkCount = manifest.Count;
            return manifest;
        }

        /// <summary>
        /// Alternates review on the target and update on the source on the same manifest object,
        /// stopping as soon as either side marks it Ready; on cancellation it returns quietly with
        /// the manifest possibly not ready, so callers must check the token.
        /// </summary>
        protected async Task NegotiateManifest(Core.Manifest manifest, IEnumerable<string> exclude)
        {
            // negotiate
            var i = 0;
            for (;;)
            {
                Report("Review manifest on target", 25);
                Timer.Restart();
                await Target.ReviewManifestAsync(Id, manifest, Token).ConfigureAwait(false);
                ReportTimer();
                if (Token.IsCancellationRequested) return;

                AppendLogLine();
                AppendLogLine("REVIEWED MANIFEST:");
                manifest.ToText(LogBuilder);
                AppendLogLine();

                // Checked after both the review and the update, so a round can end after the
                // target alone.
                if (manifest.Ready) break;

                Report("Update manifest on source", -1);
                Timer.Restart();
                await Source.UpdateManifestAsync(Id, manifest, exclude, Token).ConfigureAwait(false);
                ReportTimer();
                if (Token.IsCancellationRequested) return;

                AppendLogLine();
                AppendLogLine("UPDATED MANIFEST:");
                manifest.ToText(LogBuilder);
                AppendLogLine();

                if (manifest.Ready) break;

                // i is tested before it is incremented: on pass n it holds n-1, so the throw
                // happens on the 50th pass that ends without Ready, after 49 full rounds.
                if (i++ > 48) // should not take more than 3-4, no need really for config entry
                    throw new InvalidOperationException("Oops: too many iterations?");
            }
        }

        protected void ValidateManifest(Core.Manifest manifest, ValidationContext validationContext)
        {
            // Without a configured list every entity type is allowed.
            if (DeployableEntityTypes == null || DeployableEntityTypes.Count == 0) return;

            // Only entries still in Deploy mode count; entries the negotiation switched to another
            // mode are not checked.
            var non = manifest.Where(x => x.Mode == Core.Manifest.EntryMode.Deploy && !DeployableEntityTypes.Contains(x.Udi.EntityType)).ToArray();
            if (non.Any())
            {
                var mismatches = new List<SchemaMismatchException.MismatchDetails>();
                foreach (var n in non)
                {
                    // Each disallowed entry is looked up on both sides so the exception can
                    // explain how the two schemas differ.
                    var artifact = Source.GetArtifact(Id, n.Udi);

                    if (artifact == null)
                        throw new EnvironmentException($"Manifest contains {n.Udi} but it does not exist on source. This usually indicates that source signatures cache is corrupt.");

                    var targetArtifact = Target.GetArtifact(Id, n.Udi);

                    var comparer = DeployComponent.ServiceConnectorFactory.GetConnector(n.Udi.EntityType);
                    var differences = new List<Umbraco.Core.Deploy.Difference>();
                    // The connector for the entity type fills differences; targetArtifact may be
                    // null when the item is missing on the target.
                    comparer.Compare(artifact, targetArtifact, differences);

                    var mismatch = new SchemaMismatchException.MismatchDetails
                    {
                        Udi = n.Udi,
                        Name = artifact.Name,
                        Alias = artifact.Alias,
                        Differences = differences
                    };

                    // With no reported differences and nothing on the target, a single "Does not
                    // exist" entry is added so the mismatch is never empty.
                    if (mismatch.Differences.Count == 0 && targetArtifact == null)
                    {
                        mismatch.Differences.Add(new Umbraco.Core.Deploy.Difference("Does not exist in target environment.", null, null));
                    }

                    mismatches.Add(mismatch);
                }

                const string message = "Schema mismatch between environments. See 'Mismatches' for details.";
                // Any disallowed entry always ends in an exception; the context only picks the
                // Restore or Deploy type.
                throw validationContext == ValidationContext.Restore
                    ? (Exception)new RestoreSchemaMismatchException(message, mismatches)
                    : new DeploySchemaMismatchException(message, mismatches);
            }
        }

        protected async Task<Core.Package> CreatePackageOnSource(Core.Manifest manifest, Uri fileSourceInfos)
        {
            Report("Create package on source", 30);
            Timer.Restart();
            var package = await Source.CreatePackageAsync(Id, manifest, Token).ConfigureAwait(false);
            ReportTimer();
            // Returns null on cancellation, so callers must check the result before passing it on.
            if (Token.IsCancellationRequested) return null;

            AppendLogLine();
            AppendLogLine("PACKAGE:");
            package.ToText(LogBuilder);
            AppendLogLine();
            AppendLogLine("ARTIFACTS:");
            package.Artifacts.ToText(LogBuilder);
            AppendLogLine();

            package.FileSourceInfos = fileSourceInfos;

            // ProcessCount is the number of artifacts packed, which can differ from WorkCount.
            ProcessCount = package.Artifacts.Count();
            return package;
        }

        protected async Task ProcessPackage(Core.Package package)
        {
            // An empty package is not sent to the target; progress jumps straight to 60.
            if (!package.Artifacts.Any())
            {
                Report("Empty package", 60);
                return;
            }

            Report("Process package on target", 35);
            Timer.Restart();
            await Target.ProcessPackageAsync(Id, package, Token).ConfigureAwait(false);
            ReportTimer();
        }

        #endregion

        #region Work -- Tasks

        protected async Task GetSessionOn(IUmbracoEnvironment env)
        {
            Report("Get remote session", -1);
            Timer.Restart();
            // The session is keyed by this work item's Id, which every later environment call
            // reuses.
            await env.BeginSessionAsync(Id, Token).ConfigureAwait(false);
            ReportTimer();
        }

        /// <summary>
        /// Sends completion or failure details without closing the session, and only when not on
        /// Cloud; on Cloud nothing is sent, only progress is reported.
        /// </summary>
        protected async Task ReportTo(IUmbracoEnvironment env, bool complete, Exception exception = null)
        {
            Report($"{(complete ? "Complete" : "Abort")} remote session", 80);
            Timer.Restart();
            if (complete)
            {
                if (CloudInfos.IsRunningOnCloud == false)
                {
                    var infos = new CompleteInfos(Id, GetType().ToString(), CloudInfos.EnvironmentName, WorkCount, ProcessCount, Duration); // local complete + info
                    await env.ReportAsync(Id, infos, Token).ConfigureAwait(false);
                }
            }
            else
            {
                if (CloudInfos.IsRunningOnCloud == false)
                {
                    var infos = new FailInfos(Id, GetType().ToString(), CloudInfos.EnvironmentName, exception, WorkCount, ProcessCount, Duration); // local fail + info
                    await env.ReportAsync(Id, infos, Token).ConfigureAwait(false);
                }
            }
        }

        protected async Task CloseSessionOn(IUmbracoEnvironment env, bool complete, Exception exception = null, bool silent = false)
        {
            Report($"{(complete ? "Complete" : "Abort")} remote session", 80);
            Timer.Restart();
            if (complete)
            {
                // On Cloud, or when silent, the session is closed without details; locally the
                // counts, duration and, on abort, the exception go with it.
                if (CloudInfos.IsRunningOnCloud || silent)
                {
                    await env.CompleteSessionAsync(Id, Token).ConfigureAwait(false);
                }
                else
                {
                    var infos = new CompleteInfos(Id, GetType().ToString(), CloudInfos.EnvironmentName, WorkCount, ProcessCount, Duration); // local complete + info
                    await env.CompleteSessionAsync(Id, infos, Token).ConfigureAwait(false);
                }
            }
            else
            {
                if (CloudInfos.IsRunningOnCloud || silent)
                {
                    await env.AbortSessionAsync(Id, Token).ConfigureAwait(false);
                }
                else
                {
                    var infos = new FailInfos(Id, GetType().ToString(), CloudInfos.EnvironmentName, exception, WorkCount, ProcessCount, Duration); // local fail + info
                    await env.AbortSessionAsync(Id, infos, Token).ConfigureAwait(false);
                }
            }

            ReportTimer();
        }

        /// <summary>
        /// Turns a thrown exception into a return value so a caller can carry on, for example to
        /// close a session, and decide later; null means success.
        /// </summary>
        protected Exception TryCatch(Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        #endregion
    }
}
