using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models.PublishedContent;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Files;
using Umbraco.Deploy.Mvc;
using Umbraco.Deploy.Persistence;
using Umbraco.Deploy.Transfer;
using Umbraco.Deploy.Work;
using Umbraco.Deploy.Work.WorkItems;
using Umbraco.Web;
using Umbraco.Web.Models.ContentEditing;

namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// Represents the current (local) environment.
    /// </summary>
    public class CurrentEnvironment : IUmbracoEnvironmentWithOptionsAwareManifest
    {
        private const string EnvironmentArtifactsCacheKey = "environment-artifacts";
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly ILogger _logger;
        private readonly Umbraco.Core.Services.IEntityService _entityService;
        private readonly ISignatureRepository _repository;
        private readonly IWorkItemFactory _workItemFactory;
        private readonly ArtifactRelator _relator;
        private readonly Umbraco.Core.Services.IContentService _contentService;
        private readonly Umbraco.Core.Mapping.UmbracoMapper _umbracoMapper;
        private readonly Umbraco.Core.Services.ILocalizationService _localizationService;
        private readonly Umbraco.Core.Services.ILocalizedTextService _localizedTextService;
        private readonly ITransferEntityService _transferEntityService;
        private readonly Umbraco.Core.Services.IUserService _userService;
        private readonly IUmbracoContextAccessor _umbracoContextAccessor;
        private readonly IDeploySettings _deploySettings;

        /// <summary>
        /// Event that gets triggered when a remote operation has failed.
        /// </summary>
        public static EventHandler<FailInfos> RemoteFailed;

        /// <summary>
        /// Event that gets triggered when a remote operation has completed.
        /// </summary>
        public static EventHandler<CompleteInfos> RemoteCompleted;

        /// <summary>
        /// Initializes a new instance of the <see cref="CurrentEnvironment" /> class.
        /// </summary>
        [Obsolete("Please the constructor taking all parameters. This constructor will be removed in a future version.")]
        public CurrentEnvironment(IServiceConnectorFactory serviceConnectorFactory, ISignatureRepository repository, WorkEnvironment worker, IWorkItemFactory workItemFactory, ArtifactRelator relator, ILogger logger, Umbraco.Core.Services.IEntityService entityService, Umbraco.Core.Services.IContentService contentService, Umbraco.Core.Mapping.UmbracoMapper umbracoMapper, Umbraco.Core.Services.ILocalizationService localizationService, Umbraco.Core.Services.ILocalizedTextService localizedTextService, ICurrentEnvironmentInfo environmentInfo)
            : this(serviceConnectorFactory, repository, worker, workItemFactory, relator, logger, entityService, contentService, umbracoMapper, localizationService, localizedTextService, environmentInfo, Current.Factory.GetInstance<ITransferEntityService>(), Current.Factory.GetInstance<Umbraco.Core.Services.IUserService>(), Current.Factory.GetInstance<IUmbracoContextAccessor>())
        {
        }

        [Obsolete("Please the constructor taking all parameters. This constructor will be removed in a future version.")]
        public CurrentEnvironment(IServiceConnectorFactory serviceConnectorFactory, ISignatureRepository repository, WorkEnvironment worker, IWorkItemFactory workItemFactory, ArtifactRelator relator, ILogger logger, Umbraco.Core.Services.IEntityService entityService, Umbraco.Core.Services.IContentService contentService, Umbraco.Core.Mapping.UmbracoMapper umbracoMapper, Umbraco.Core.Services.ILocalizationService localizationService, Umbraco.Core.Services.ILocalizedTextService localizedTextService, ICurrentEnvironmentInfo environmentInfo, ITransferEntityService transferEntityService, Umbraco.Core.Services.IUserService userService, IUmbracoContextAccessor umbracoContextAccessor)
            : this(serviceConnectorFactory, repository, worker, workItemFactory, relator, logger, entityService, contentService, umbracoMapper, localizationService, localizedTextService, environmentInfo, transferEntityService, userService, umbracoContextAccessor, Current.Configs.DeploySettings())
        {
        }

        public CurrentEnvironment(IServiceConnectorFactory serviceConnectorFactory, ISignatureRepository repository, WorkEnvironment worker, IWorkItemFactory workItemFactory, ArtifactRelator relator, ILogger logger, Umbraco.Core.Services.IEntityService entityService, Umbraco.Core.Services.IContentService contentService, Umbraco.Core.Mapping.UmbracoMapper umbracoMapper, Umbraco.Core.Services.ILocalizationService localizationService, Umbraco.Core.Services.ILocalizedTextService localizedTextService, ICurrentEnvironmentInfo environmentInfo, ITransferEntityService transferEntityService, Umbraco.Core.Services.IUserService userService, IUmbracoContextAccessor umbracoContextAccessor, IDeploySettings deploySettings)
        {
            _serviceConnectorFactory = serviceConnectorFactory;
            _logger = logger;
            _entityService = entityService;
            _contentService = contentService;
            _umbracoMapper = umbracoMapper;
            _localizationService = localizationService;
            _localizedTextService = localizedTextService;
            _relator = relator;
            _repository = repository;
            _workItemFactory = workItemFactory;
            _transferEntityService = transferEntityService;
            _userService = userService;
            _umbracoContextAccessor = umbracoContextAccessor;
            _deploySettings = deploySettings;

            Worker = worker;
            Environment = environmentInfo;
        }

        /// <summary>
        /// Gets the worker.
        /// </summary>
        public WorkEnvironment Worker { get; }

        /// <summary>
        /// Validates a session.
        /// </summary>
        public virtual SessionWorkItem ValidateSession(Guid sessionId)
        {
            // throw if the id is invalid or if there is no work, or if the id does not match the
            // current's id : the work is targetted to another step in the session workflow

            if (sessionId == default(Guid)) throw new ArgumentException("Invalid session identifier.", nameof(sessionId));
            var work = Worker.CurrentWork;
            if (work == null) throw new InvalidOperationException("There is no current work.");
            if (work.Id != sessionId) throw new InvalidOperationException("Not the current work.");
            var sessionWorkItem = work as SessionWorkItem;
            sessionWorkItem?.Touch();
            return sessionWorkItem;
        }

        // private - already validated, will not validate again
        IServiceConnector ConnectorFor(IArtifactSignature art)
        {
            return ConnectorFor(art.Udi);
        }

        // private - already validated, will not validate again
        IServiceConnector ConnectorFor(Udi udi)
        {
            return ConnectorFor(udi.EntityType);
        }

        IServiceConnector ConnectorFor(string entityType)
        {
            // throw if none is found
            return _serviceConnectorFactory.GetConnector(entityType);
        }

        #region Manifest

        void AddEntries(Manifest manifest, List<IArtifactSignature> sigs, IEnumerable<UdiWithOptions> items, HashSet<string> exclude, IWorkItem workItem, CancellationToken token)
        {
            // remove what we do not want to deploy at all
            sigs.RemoveAll(x => exclude.Contains(x.Udi.EntityType));

            var contextCache = new WorkContextCache(workItem.Context);

            var dependencyExceptions = new List<AggregateDependencyException.AggregateDependencyExceptionModel>();
            var iterationCount = 0;
            // The threshold is checked once against the size of the first batch, so later, smaller
            // dependency batches keep the same choice of relation cache for the whole call.
            var useCacheForAllRelations = sigs.Count >= _deploySettings.NumberOfSignaturesToUseAllRelationCache;
            // Breadth-first expansion: each iteration handles one batch of signatures, collects
            // their hard dependencies and related items into deps, and the next batch is the
            // signatures of those. The loop ends when a batch yields no signatures. It terminates
            // because entries already checked with a checksum are skipped and add no more deps.
            while (sigs.Any())
            {
                // if there is a cancellation request, skip - should throw/cancel in outer code
                if (token.IsCancellationRequested)
                    return;

                iterationCount++;
                _logger.Debug<CurrentEnvironment>(string.Format("AddEntries: adding entries iteration {0} with signature count of {1}", iterationCount, sigs.Count));

                // find dependencies
                var deps = new List<Udi>();
                foreach (var sig in sigs)
                {
                    // cannot add an open udi here, so throw even if mode may not be deploy - panic
                    if (sig.Udi.IsRoot) throw new InvalidOperationException("panic: cannot add an open udi here.");

                    Manifest.Entry entry;

                    // An entry can already be present either because it was checked earlier with a
                    // checksum, or because it was added as a soft dependency with a null checksum.
                    // Only the second case falls through to be promoted.
                    if (manifest.Get(sig.Udi) != null)
                    {
                        // already there
                        // because we check every udi before adding it, we should not have to ever update the entry
                        // except if the source has been modified since we checked so the checked checksums don't
                        // match - we should really not need that paranoia control

                        entry = manifest.Get(sig.Udi);
                        // A checksum that differs from the one recorded earlier in the same
                        // manifest means the source changed while the manifest was being built.
                        if (entry.Checksum != null && entry.Checksum != sig.Checksum)
                            throw new InvalidOperationException("Checksums do not match.");

                        // already checked with a matching checksum
                        if (entry.Checksum != null)
                            continue;

                        // update/reset
                        entry.Mode = Manifest.EntryMode.Deploy;
                        entry.Checksum = sig.Checksum;

                        // add relations
                        AddRelations(manifest, deps, sig.Udi, contextCache, useCacheForAllRelations);
                    }
                    else
                    {
                        // add new
                        // look for an item options
                        var item = items?.SingleOrDefault(x => x.Udi == sig.Udi);
                        entry = manifest.Add(Manifest.EntryMode.Deploy, sig.Udi, item?.Options, sig.Checksum);

                        // add relations
                        AddRelations(manifest, deps, sig.Udi, contextCache, useCacheForAllRelations);
                    }

                    // Any entry added or updated here makes the manifest need another review, even
                    // if it was marked ready before.
                    manifest.Ready = false; // even if ready, adding a new item

                    // The setting depends on the back office operation attached to the work item,
                    // so it is the same for every signature. It is still looked up once per
                    // signature.
                    var canIgnoreBrokenDependencies = CanIgnoreBrokenDependencies(workItem);
                    foreach (var dep in sig.Dependencies)
                    {
                        // cannot add an open udi here, so throw even if mode may not be deploy - panic
                        if (dep.Udi.IsRoot) throw new InvalidOperationException($"panic: open udi in deps for {sig.Udi} - this should never happen.");

                        if (exclude.Contains(dep.Udi.EntityType)) continue;

                        var depArt = GetDependencyArtifact(dep, out var dependentArtifactState, out var dependencyName, out var dependencyErrorMessage, contextCache);

                        // Broken dependencies are collected rather than thrown immediately, so one
                        // exception can list every failing dependency across all iterations. A
                        // broken dependency is never cached or added to the manifest.
                        if (!canIgnoreBrokenDependencies && dependentArtifactState != DependentArtifactState.Exists)
                        {
                            AddDependencyException(dependencyExceptions, sig.Udi, dep.Udi, dependencyName, dependencyErrorMessage, contextCache);
                            continue;
                        }

                        // CreatePackage reads this per-work cache under the same key, so artifacts
                        // resolved here are not fetched again when the package is built.
                        GetDependencyArtifactCache(workItem)[dep.Udi] = depArt; // fast access later

                        // An Exist dependency only needs to be present on the target. It is added
                        // with a null checksum and not followed further. If a later hard reference
                        // reaches the same udi, the branch above promotes the entry.
                        if (dep.Mode == ArtifactDependencyMode.Exist)
                        {
                            // add as a soft dependency: only if missing
                            var depEntry = manifest.Get(dep.Udi);
                            // With broken dependencies ignored, a trashed or deleted soft
                            // dependency is still not added to the manifest.
                            if (depEntry == null && dependentArtifactState == DependentArtifactState.Exists)
                            {
                                var depItemWithOptions = items.FirstOrDefault(x => x.Udi == dep.Udi);
                                var depItem = depItemWithOptions?.Options ?? new DeployItemOptions();
                                manifest.Add(Manifest.EntryMode.Deploy, dep.Udi, depItem, null);
                            }

                            // do not add as a dep
                        }
                        else
                        {
                            // add to the deps we'll look for
                            deps.Add(dep.Udi);
                        }
                    }
                }

                // and get the corresponding signatures, and loop
                sigs = GetSignatures(deps.Where(x => !exclude.Contains(x.EntityType)), contextCache, token);
            }

            // This runs only when the loop ends normally. A cancelled run returns earlier without
            // reporting the errors.
            if (dependencyExceptions.Any())
                throw new AggregateDependencyException("One or more dependency errors occurred.", dependencyExceptions);
        }

        /// <summary>
        /// Deleted means the connector returned no artifact. Trashed applies only to content
        /// artifacts in the recycle bin, and only that state reports a name. The artifact is
        /// returned even when it is trashed.
        /// </summary>
        private IArtifact GetDependencyArtifact(ArtifactDependency dep, out DependentArtifactState dependentArtifactState, out string dependencyName, out string dependencyErrorMessage, IContextCache contextCache)
        {
            dependencyName = null;
            dependencyErrorMessage = null;

            var depArt = ConnectorFor(dep.Udi).GetArtifact(dep.Udi, contextCache);

            if (depArt == null)
            {
                dependentArtifactState = DependentArtifactState.Deleted;
                dependencyErrorMessage = "Dependency does not exist.";
            }
            else if (depArt is Umbraco.Deploy.Artifacts.Content.ContentArtifactBase content && content.Trashed)
            {
                dependentArtifactState = DependentArtifactState.Trashed;
                dependencyName = content.Name;
                dependencyErrorMessage = "Dependency is in the recycle bin.";
            }
            else
            {
                dependentArtifactState = DependentArtifactState.Exists;
            }

            return depArt;
        }

        private enum DependentArtifactState
        {
            Exists = 0,
            Trashed = 1,
            Deleted = 2,
        }

        private static bool CanIgnoreBrokenDependencies(IWorkItem workItem)
        {
            var deployOperation = workItem.GetBackOfficeDeployOperation();
            // Reads the deploy settings from the global configuration rather than the injected
            // settings used elsewhere in this class.
            return Current.Configs.DeploySettings().CanIgnoreBrokenDependencies(deployOperation);
        }

        private void AddDependencyException(List<AggregateDependencyException.AggregateDependencyExceptionModel> dependencyExceptions, Udi dependentUdi, Udi dependencyUdi, string dependencyName, string reason, IContextCache contextCache)
        {
            // The dependent is resolved again through its connector only so that its name and node
            // id can be shown in the error.
            var dependentArt = ConnectorFor(dependentUdi).GetArtifact(dependentUdi, contextCache);
            var dependentName = dependentArt.Name;
            // A dependent with no local node id is reported with NodeId 0.
            var dependentNodeId = _entityService.GetId(dependentArt.Udi).ResultOr(0);

            // Errors are grouped by dependent udi, so several broken dependencies of one item end
            // up under a single model.
            var dependentModel = dependencyExceptions.FirstOrDefault(x => x.Dependent.Udi == dependentUdi.ToString());
            if (dependentModel == null)
            {
                dependentModel = new AggregateDependencyException.AggregateDependencyExceptionModel
                {
                    Dependent = new AggregateDependencyException.DependentModel
                    {
                        Udi = dependentUdi.ToString(),
                        Type = dependentUdi.EntityType,
                        Name = dependentName,
                        NodeId = dependentNodeId
                    }
                };
                dependencyExceptions.Add(dependentModel);
            }

            dependentModel.DependsOn.Add(new AggregateDependencyException.DependencyModel
            {
                Udi = dependencyUdi.ToString(),
                Type = dependencyUdi.EntityType,
                Name = dependencyName,
                Reason = reason
            });
        }

        /// <summary>
        /// Lazily creates a per-work-context artifact cache keyed by udi. It lives as long as the
        /// work item's context, so it spans every manifest call in the same session.
        /// </summary>
        private static IDictionary<Udi, IArtifact> GetDependencyArtifactCache(IWorkItem workItem)
        {
            IDictionary<Udi, IArtifact> cache;
            var items = workItem.Context.Items;
            if (items.TryGetValue(EnvironmentArtifactsCacheKey, out var o))
            {
                cache = (IDictionary<Udi, IArtifact>) o;
            }
            else
            {
                // a regular dictionary is enough as these work items do not support any concurrency,
                // and it keeps garbage collection time down during environment validation.
                items[EnvironmentArtifactsCacheKey] = cache = new Dictionary<Udi, IArtifact>();
            }

            return cache;

        }

        private void AddRelations(Manifest manifest, ICollection<Udi> deps, Udi udi, IContextCache contextCache, bool useCacheForAllRelations)
        {
            // With no relator, relations are never collected, and only dependencies drive the
            // expansion.
            if (_relator == null) return;

            // Relations are only looked up by guid udis. Any other udi kind contributes no
            // relations.
            if (!(udi is GuidUdi guidUdi))
                return;

            // only for things that may have a relation
            var mayHaveRelations = _relator.MayHaveRelations(guidUdi.EntityType);
            if (mayHaveRelations == false)
            {
                _logger.Debug<CurrentEnvironment>("AddRelations: determined " + guidUdi.EntityType + " has no relations");
                return;
            }

            // find relations
            var relations = contextCache.GetRelationsByUdi(_relator, guidUdi, useCacheForAllRelations);
            _logger.Debug<CurrentEnvironment>(string.Format("AddRelations: got relations with count of {0} for {1}", relations.Count(), udi));
            foreach (var relation in relations)
            {
                // unless we transfer everything, ensure we are not breaking a strong relation
                // by including an udi without also including what it is related to: anything
                // below the source is 'weak' which means we can transfer without breaking

                // note
                // if only the weak source is transfered and the parent not, the source will be created in
                // the root, possibly with a different alias
                // however if the target has already been created in a prior deployment, the source will be updated

                if (relation.Mode != RelationMode.Weak && relation.Mode != RelationMode.Strong)
                    continue;

                // if manifest already contains the relation, skip
                if (manifest.Relations.Any(x => x.TypeUdi == relation.TypeUdi && x.SourceUdi == relation.SourceUdi && x.TargetUdi == relation.TargetUdi))
                    continue;

                manifest.Relations.Add(relation);

                // if the relation is not weak, then both items must be in the manifest
                // add udis so that later GetSignatures will find them

                if (relation.Mode != RelationMode.Weak)
                {
                    deps.Add(relation.TypeUdi);
                    deps.Add(relation.SourceUdi == guidUdi ? relation.TargetUdi : relation.SourceUdi);
                }
            }
        }

        #endregion

        #region Artifacts

        /// <summary>
        /// Gets signatures from common udis.
        /// </summary>
        /// <remarks>
        /// Checks the repository.
        /// For those udis not available, gets their artifacts and save it to the repository.
        /// </remarks>
        List<IArtifactSignature> GetSignatures(IEnumerable<Udi> udis, IContextCache contextCache, CancellationToken token = default(CancellationToken))
        {
            // Creating artifacts can be slow esp. for something like content so use checks
            // throughout the code to see if there's a request to cancel so we can return early.
            // This is required for aborting long running operations such as those executed from
            // tasks (UI) instead of pipelines (API).
            var cancellable = token != default(CancellationToken);

            // if nothing is asked - no need to do anything
            var udiArray = udis.ToArray();
            if (udiArray.Length == 0)
                return new List<IArtifactSignature>();

            // only for things that may have signatures
            var cacheableUdis = udiArray.Where(CacheSignature).ToArray();

            // get those we already have and those we don't
            // have is an IQueryable, not a list - do not reuse it!
            var have = _repository.GetSignatures(cacheableUdis).ToList();
            _logger.Debug<CurrentEnvironment>(string.Format("GetSignatures, retrieved {0} from repo", have.Count));

            // if we have them all, return them
            if (have.Count == udiArray.Length)
            {
                _logger.Debug<CurrentEnvironment>("GetSignatures, returning before missing check as we have all from repo");
                return have;
            }

            // This is a deferred query over have. It is evaluated again when logged below, before
            // have is extended.
            var missingUdis = cacheableUdis.Except(have.Select(x => x.Udi));

            var missing = new List<IArtifactSignature>();
            foreach (var udi in missingUdis)
            {
                var s = ConnectorFor(udi).GetArtifact(udi, contextCache);
                if (s != null)
                    missing.Add(s);

                // Cancellation yields an empty list. Callers treat that as no more signatures,
                // which ends the AddEntries loop.
                if (cancellable && token.IsCancellationRequested)
                {
                    return new List<IArtifactSignature>();
                }
            }

            _logger.Debug<CurrentEnvironment>(string.Format("GetSignatures, got {0} missing", missingUdis.Count()));

            // do not save stuff in trash, such items will eventually become ours (deployed,
            // not deployed, get trashed and deleted...) but when we pull signatures we should
            // *not* push them to the source repository - only when we know they're our real
            // current signatures - ie when we actually pull the whole item (TransferItem).
            var trashed = missing.OfType<Artifacts.Content.ContentArtifactBase>().Where(x => x.Trashed);

            // save at the end since there's no point saving if we end up finding nothing
            _repository.SetSignatures(missing.Except(trashed));

            _logger.Debug<CurrentEnvironment>(string.Format("GetSignatures, set {0} missing", (missing.Except(trashed)).Count()));

            have.AddRange(missing);
            if (have.Count == udiArray.Length)
            {
                _logger.Debug<CurrentEnvironment>("GetSignatures, returning after missing check as we have all from repo");
                return have;
            }

            // finally, deal with remaining udis which have no signatures, ie they are
            // actually Open, or some entity connectors might be ignoring these udis.
            missingUdis = udiArray.Except(have.Select(x => x.Udi));
            var missingUdisString = string.Join(", ", missingUdis.Select(x => x.EntityType).Distinct());
            _logger.Debug<CurrentEnvironment>(string.Format("GetSignatures, creating {0} uncached for '{1}' entity types", missingUdis.Count(), missingUdisString));
            foreach (Udi udi in missingUdis)
            {
                var s = ConnectorFor(udi).GetArtifact(udi, contextCache);
                if (s != null)
                    have.Add(s);

                if (cancellable && token.IsCancellationRequested)
                {
                    return new List<IArtifactSignature>();
                }
            }

            _logger.Debug<CurrentEnvironment>("GetSignatures, created uncached");
            return have;
        }

        internal IEnumerable<IArtifact> GetArtifacts(IEnumerable<Udi> udis, IContextCache contextCache)
        {
            // Duplicate udis are resolved once. Null artifacts are dropped, so the output can be
            // shorter than the input. Evaluation is lazy, so the open-udi check only throws when
            // the result is enumerated.
            return udis.Distinct().Select(
                x =>
                {
                    if (x.IsRoot) throw new ArgumentException("panic: one of the argument udis is an open udi.", nameof(udis));
                    return ConnectorFor(x).GetArtifact(x, contextCache);
                }).WhereNotNull();
        }

        /// <summary>
        /// True for the entity types whose signatures are persisted in the signature repository.
        /// Any type not listed is always resolved through its connector.
        /// </summary>
        private static bool CacheSignature(Udi udi)
        {
            // only if the entity type is one we are actually caching signatures for
            switch (udi.EntityType)
            {
                // This list should be the used by the UdiEntityType attribute on each service connector which are the hard coded entity types.
                case "document":
                case "document-blueprint":
                case "media":
                case "media-type":
                case "media-type-container":
                case "member":
                case "template":
                case "member-type":
                case "document-type":
                case "document-type-container":
                case "data-type":
                case "data-type-container":
                case "member-group":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Processes artifacts.
        /// </summary>
        /// <param name="arts">The artifacts.</param>
        /// <param name="context">The context.</param>
        /// <param name="token">A cancellation token.</param>
        /// <remarks>
        /// Has been moved here as internal, so that it can be used by CreatePackage.
        /// </remarks>
        internal void ProcessArtifacts(IEnumerable<ArtifactWithOptions> arts, IDeployContext context, CancellationToken token)
        {
            if (arts == null) throw new ArgumentNullException(nameof(arts));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // wrap all artifacts into "deploy states"
            var artsOptions = arts.ToDictionary(k => k.Artifact.Udi, k => k.Options);
            context.Items.Add("Deploy.ArtifactOptions", artsOptions);
            // int.MaxValue is the "no pass pending" marker. Each state's NextPass names the next
            // pass it wants, and a negative value means it is done. Example: initial NextPass
            // values 2, 5 and -1 start at pass 2, then run 5 and any later pass the states
            // request, until none is left.
            var pass = int.MaxValue;
            var states = (from x in arts.WhereNotNull()
                          select InitializeStateAndGetPass(x, ref pass)).ToArray();

            // process all "deploy states" until no pass is required
            while (pass < int.MaxValue)
            {
                _logger.Debug<CurrentEnvironment>("ProcessArtifacts pass #{pass}.", pass);

                var nextPass = int.MaxValue;
                foreach (var state in states)
                {
                    if (token.IsCancellationRequested)
                        return;

                    // Within a pass, states run in package order, which CreatePackage sorted by
                    // ordering dependencies.
                    if (state.NextPass == pass)
                    {
                        try
                        {
                            LogPass(state, pass);
                            state.Connector.Process(state, context, pass);
                            LogPass(state, pass, true);
                        }
                        catch (Exception e)
                        {
                            throw new ProcessArtifactException(state.Artifact.Udi, $"Process pass #{pass} failed for artifact {state.Artifact.Udi}.", e);
                        }
                    }
                    // After a state is processed its NextPass has been updated by the connector.
                    // The smallest pending non-negative value becomes the next pass.
                    if (state.NextPass >= 0 && state.NextPass < nextPass)
                        nextPass = state.NextPass;
                }

                pass = nextPass;
            }

            // Local function so that the LINQ query can lower the shared pass through the ref
            // parameter while creating each state.
            ArtifactDeployState InitializeStateAndGetPass(ArtifactWithOptions x, ref int pass1)
            {
                try
                {
                    var state = ConnectorFor(x.Artifact).ProcessInit(x.Artifact, context);
                    if (state.NextPass >= 0 && state.NextPass < pass1)
                        pass1 = state.NextPass;

                    return state;
                }
                catch (Exception e)
                {
                    throw new ProcessArtifactException(x.Artifact.Udi, $"ProcessInit failed for artifact {x.Artifact.Udi}.", e);
                }
            }
        }

        private void LogPass(ArtifactDeployState state, int pass, bool completed = false)
        {
            // The doubled braces produce literal {pass}, {udi} and {name} template holes filled by
            // the arguments. The alias is passed as an extra argument with no hole.
            _logger.Debug<CurrentEnvironment>($"Process pass #{{pass}} {(completed ? "completed" : "started")} for artifact {{udi}} ({{name}}).", pass, state.Artifact.Udi, state.Artifact.Name, state.Artifact.Alias);
        }

        #endregion

        #region Relations

        /// <summary>
        /// Processes relations.
        /// </summary>
        /// <param name="arts">The root artifacts that will be processed by connectors.</param>
        /// <param name="relations">The relations that will be processed by connectors.</param>
        /// <param name="context">The context.</param>
        /// <param name="token">A cancellation token.</param>
        internal void ProcessRelations(IEnumerable<IArtifact> arts, IEnumerable<Relation> relations, IDeployContext context, CancellationToken token)
        {
            // The context and token parameters are not used here. Only the token reaches the
            // relator.
            _relator.ProcessRelations(arts, relations, token);
        }

        #endregion

        #region IUmbracoEnvironment

        /// <inheritdoc />
        public IEnvironmentInfo Environment { get; protected set; }

        #region Session

        /// <inheritdoc />
        public void BeginSession(Guid sessionId)
        {
            var session = _workItemFactory.CreateSession(sessionId);
            Worker.Begin(session, Current.Configs.DeploySettings().SessionTimeout);
        }

        /// <inheritdoc />
        public Task BeginSessionAsync(Guid sessionId, CancellationToken token)
        {
            // Runs synchronously on the request thread and returns a completed task.
            BeginSession(sessionId);
            // we don't actually want this operation to live longer than the request, so we don't want to run this in a background task thread,
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public void CompleteSession(Guid sessionId)
        {
            var session = ValidateSession(sessionId);

            // NOTE: This would throw exceptions if the session was completed (already by BeginCompleteSession), but that
            // would just mean a double entry in the log file
            if (session == null)
                return; // already done (BeginCompleteSession)

            // complete
            using (session.UsingScope)
            {
                try
                {
                    session.Complete(true);
                }
                catch
                {
                    try { session.Complete(false); }
                    catch { }
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public void BeginCompleteSession(Guid sessionId)
        {
            var session = ValidateSession(sessionId);

            // NOTE: This would throw exceptions if the session was completed, but that
            // would just mean a double entry in the log file
            if (session == null)
                return; // already done

            // execute the complete action
            session.ExecuteCompleteAction();
        }

        public void CompleteSession(Guid sessionId, CompleteInfos infos)
        {
            CompleteSession(sessionId);
            // The event fires only after CompleteSession returned without throwing.
            RemoteCompleted?.Invoke(this, infos);
        }

        public void BeginCompleteSession(Guid sessionId, CompleteInfos infos)
        {
            BeginCompleteSession(sessionId);
            RemoteCompleted?.Invoke(this, infos);
        }

        public Task CompleteSessionAsync(Guid sessionId, CancellationToken token)
        {
            CompleteSession(sessionId);
            return Async.CompletedTask;
        }

        public Task CompleteSessionAsync(Guid sessionId, CompleteInfos infos, CancellationToken token)
        {
            CompleteSession(sessionId, infos);
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public void AbortSession(Guid sessionId)
        {
            Worker.Abort(sessionId);
        }

        public void AbortSession(Guid sessionId, FailInfos infos)
        {
            // Failure listeners are notified before the work is aborted, so they still run even if
            // Abort throws.
            RemoteFailed?.Invoke(this, infos);
            Worker.Abort(sessionId);
        }

        /// <inheritdoc />
        public Task AbortSessionAsync(Guid sessionId, CancellationToken token)
        {
            AbortSession(sessionId);
            return Async.CompletedTask;
        }

        public Task AbortSessionAsync(Guid sessionId, FailInfos infos, CancellationToken token)
        {
            AbortSession(sessionId, infos);
            return Async.CompletedTask;
        }

        public void Report(Guid sessionId, CompleteInfos infos)
        {
            // FailInfos is a CompleteInfos, so the type test must come first or failures would be
            // reported as completions.
            if (infos is FailInfos failInfos)
            {
                RemoteFailed?.Invoke(this, failInfos);
            }
            else
            {
                RemoteCompleted?.Invoke(this, infos);
            }
        }

        public Task ReportAsync(Guid sessionId, CompleteInfos infos, CancellationToken token)
        {
            Report(sessionId, infos);
            return Async.CompletedTask;
        }

        #endregion

        #region Service requests

        /// <summary>
        /// Gets the artifact corresponding to an Udi.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="udi">The Udi.</param>
        /// <returns>The artifact corresponding to the Udi.</returns>
        public IArtifact GetArtifact(Guid sessionId, Udi udi)
        {
            var contextCache = new DictionaryCache();
            var session = ValidateSession(sessionId);
            // A null session still allows the call. using on null is a no-op, and only a failure
            // marks a real session as failed.
            using (session?.UsingScope)
            {
                try
                {
                    return ConnectorFor(udi).GetArtifact(udi, contextCache);
                }
                catch
                {
                    session?.Complete(false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the artifact corresponding to an Udi.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="udi">The Udi.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>The artifact corresponding to the Udi.</returns>
        public Task<IArtifact> GetArtifactAsync(Guid sessionId, Udi udi, CancellationToken token)
        {
            // Unlike GetArtifact, this does not validate the session or mark it failed on error.
            var contextCache = new DictionaryCache();

            return Task.FromResult(ConnectorFor(udi).GetArtifact(udi, contextCache));
        }

        /// <summary>
        /// Creates a package for a manifest.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="manifest">The manifest.</param>
        /// <returns>The package corresponding to the manifest.</returns>
        public Core.Package CreatePackage(Guid sessionId, Manifest manifest)
        {
            var contextCache = new DictionaryCache();
            var session = ValidateSession(sessionId);
            using (session?.UsingScope)
            {
                // get all signatures, compute dependencies, sort by dependencies
                // we've purposedly go the long way, ie retrieving signatures, in order
                // to benefit from the environment's repository and caching
                // the overhead is not as big as it looks, as long as the repository is
                // properly implemented

                try
                {
                    _logger.Debug<CurrentEnvironment>("CreatePackage: started.");
                    // Going through GetSignatures uses the signature repository, and it also
                    // yields the ordering dependencies needed to sort.
                    var signatures = GetSignatures(manifest.Entries.Select(x => x.Item.Udi), contextCache);
                    _logger.Debug<CurrentEnvironment>(string.Format("CreatePackage: got {0} signatures.", signatures.Count));
                    // Only dependencies flagged Ordering become graph edges, so items are sorted
                    // so that those dependencies come before their dependents.
                    var graph = new TopoGraph<Udi, IArtifactSignature>(
                        sig => sig.Udi,
                        sig => sig.Dependencies.Where(x => x.Ordering).Select(x => x.Udi));
                    graph.AddItems(signatures);

                    _logger.Debug<CurrentEnvironment>("Create package from signatures: {Signatures}", signatures.ToText());
                    var art = graph.GetSortedItems().Select(x => x.Udi).ToList();

                    // now get artifacts for all entries that need to be deployed
                    // but of course, keep the order
                    var deployUdis = manifest.Entries.Where(x => x.Mode == Manifest.EntryMode.Deploy).Select(x => x.Item.Udi).ToList();
                    // A deferred filter over the sorted list that keeps the topological order for
                    // both branches below.
                    var deploy = art.Where(x => deployUdis.Contains(x));
                    // ensure that the cache has them, then fetch them from cache
                    // any lower-level service may or may not use the cache, but at least we know
                    // that ours are in cache
                    object o;
                    // This is the cache filled by AddEntries during manifest creation. It is
                    // absent if no manifest was built in this work item.
                    var cache = Worker.CurrentWork.Context.Items.TryGetValue(EnvironmentArtifactsCacheKey, out o) ? (IDictionary<Udi, IArtifact>)o : null;

                    IArtifact[] artifacts;
                    if (cache == null)
                        artifacts = GetArtifacts(deploy, contextCache).ToArray();
                    else
                    {
                        // "ToArray" to ensure the query is processed prior to GetArtifacts being invoked.
                        var missing = deployUdis.Where(x => cache.ContainsKey(x) == false).ToArray();
                        foreach (var artifact in GetArtifacts(missing, contextCache))
                        {
                            cache[artifact.Udi] = artifact;
                        }

                        // Indexing throws for a deploy udi whose connector returned no artifact,
                        // because it was never added to the cache.
                        artifacts = deploy.Select(x => cache[x]).ToArray();
                    }


                    _logger.Debug<CurrentEnvironment>(string.Format("CreatePackage: got {0} artifacts.", artifacts.Length));

                    // wrap and return the package
                    return new Core.Package
                    {
                        ArtifactsWithOptions = artifacts.Select(x =>
                        {
                            // Single requires each udi to appear exactly once among the manifest
                            // entries.
                            var item = manifest.Entries.Single(y => y.Item.Udi == x.Udi).Item;
                            return new ArtifactWithOptions(x, item.Options);
                        }),
                        Relations = manifest.Relations
                    };

                }
                catch
                {
                    session?.Complete(false);
                    throw;
                }
            }

        }

        /// <summary>
        /// Creates a package for a manifest.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="manifest">The manifest.</param>
        /// <param name="token">A cancellation token.</param>
        /// <returns>The package corresponding to the manifest.</returns>
        public Task<Core.Package> CreatePackageAsync(Guid sessionId, Manifest manifest, CancellationToken token)
        {
            return Task.FromResult(CreatePackage(sessionId, manifest));
        }

        /// <summary>
        /// Processes a package.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="package">The package.</param>
        public void ProcessPackage(Guid sessionId, Core.Package package)
        {
            // Wait wraps any failure in an AggregateException.
            ProcessPackageAsync(sessionId, package, CancellationToken.None).Wait();
        }

        /// <summary>
        /// Processes a package.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="package">The package.</param>
        /// <param name="token">A cancellation token.</param>
        public Task ProcessPackageAsync(Guid sessionId, Core.Package package, CancellationToken token)
        {
            var session = ValidateSession(sessionId);
            using (session?.UsingScope)
            {
                try
                {
                    // figure out the file source
                    IFileSource fileSource;
                    // The package's file source marker chooses between no files, the session's
                    // temp files, or fetching from the remote session. For temp files, the session
                    // must not be null.
                    if (package.FileSourceInfos == Core.Package.NoFileSource)
                    {
                        fileSource = new NullFileSource();
                    }
                    else if (package.FileSourceInfos == Core.Package.TempFileSource)
                    {
                        fileSource = session.TempFileSource;
                    }
                    else
                    {
                        fileSource = new RemoteFileSource(sessionId, package.FileSourceInfos);
                    }

                    // create the context and go
                    var context = new DeployContext
                    {
                        SessionId = sessionId,
                        FileSource = fileSource,
                        CancellationToken = token
                    };

                    // Artifacts are processed before relations, so the relation endpoints exist
                    // when relations are applied.
                    ProcessArtifacts(package.ArtifactsWithOptions, context, token);
                    ProcessRelations(package.ArtifactsWithOptions.Select(x => x.Artifact), package.Relations, context, token);
                }
                catch
                {
                    session?.Complete(false);
                    throw;
                }
            }
            return Async.CompletedTask;
        }

        /// <summary>
        /// Computes a manifest for common Udis.
        /// Returns a manifest containing these Udis, and all their dependencies.
        /// </summary>
        public Manifest CreateManifest(Guid sessionId, IEnumerable<Udi> udis, IEnumerable<string> exclude)
        {
            // Blocks on the async overload. Failures surface wrapped in an AggregateException.
            return CreateManifestAsync(sessionId, udis, exclude, CancellationToken.None).Result;
        }

        public Manifest CreateManifest(Guid sessionId, IEnumerable<UdiWithOptions> items, IEnumerable<string> exclude)
        {
            return CreateManifestAsync(sessionId, items, exclude, CancellationToken.None).Result;
        }

        /// <summary>
        /// Computes a manifest for common Udis.
        /// Returns a manifest containing these Udis, and all their dependencies.
        /// </summary>
        public Task<Manifest> CreateManifestAsync(Guid sessionId, IEnumerable<Udi> udis, IEnumerable<string> exclude, CancellationToken token)
        {
            return CreateManifestAsync(sessionId, udis.Select(x => new UdiWithOptions(x)), exclude, token);
        }

        public Task<Manifest> CreateManifestAsync(Guid sessionId, IEnumerable<UdiWithOptions> items, IEnumerable<string> exclude, CancellationToken token)
        {
            var contextCache = new DictionaryCache();

            var excludeH = new HashSet<string>();
            foreach (var u in exclude) excludeH.Add(u);

            var session = ValidateSession(sessionId);
            using (session?.UsingScope)
            {
                try
                {
                    _logger.Debug<CurrentEnvironment>("CreateManifestAsync: started.");
                    // Excluded entity types are filtered out before signatures are fetched.
                    // AddEntries filters them again for dependencies.
                    var udis = items.Select(x => x.Udi).Where(x => excludeH.Contains(x.EntityType) == false).Distinct();
                    var sigs = GetSignatures(udis, contextCache, token);
                    _logger.Debug<CurrentEnvironment>(string.Format("CreateManifestAsync: got {0} signatures", sigs.Count));
                    var manifest = new Manifest();
                    AddEntries(manifest, sigs, items, excludeH, Worker.CurrentWork, token);
                    _logger.Debug<CurrentEnvironment>("CreateManifestAsync: added entries");
                    return Task.FromResult(manifest);
                }
                catch
                {
                    session?.Complete(false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Computes a manifest for common udi ranges.
        /// Returns a manifest containing these udis, and all their dependencies.
        /// </summary>
        public Manifest CreateManifest(Guid sessionId, IEnumerable<UdiRange> ranges, IEnumerable<string> exclude)
        {
            return CreateManifestAsync(sessionId, ranges, exclude, CancellationToken.None).Result;
        }

        /// <summary>
        /// Explodes a bunch of udi ranges.
        /// Returns a manifest containing these udis, and all their dependencies.
        /// </summary>
        public Task<Manifest> CreateManifestAsync(Guid sessionId, IEnumerable<UdiRange> ranges, IEnumerable<string> exclude, CancellationToken token)
        {
            var contextCache = new DictionaryCache();

            var excludeH = new HashSet<string>();
            foreach (var u in exclude) excludeH.Add(u);

            _logger.Debug<CurrentEnvironment>("CreateManifestAsync: started.");

            var session = ValidateSession(sessionId);
            using (session?.UsingScope)
            {
                try
                {
                    var udis = new List<Udi>();
                    foreach (var range in ranges)
                        ConnectorFor(range.EntityType).Explode(range, udis);
                    _logger.Debug<CurrentEnvironment>(string.Format("CreateManifestAsync: exploded ranges into {0} udis", udis.Count));

                    udis = udis.Where(x => excludeH.Contains(x.EntityType) == false).Distinct().ToList();
                    var sigs = GetSignatures(udis, contextCache, token);
                    _logger.Debug<CurrentEnvironment>(string.Format("CreateManifestAsync: got {0} signatures", sigs.Count));

                    var manifest = new Manifest();
                    AddEntries(manifest, sigs, Enumerable.Empty<UdiWithOptions>(), excludeH, Worker.CurrentWork, token);
                    _logger.Debug<CurrentEnvironment>("CreateManifestAsync: added entries");
                    return Task.FromResult(manifest);
                }
                catch
                {
                    session?.Complete(false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reviews a manifest.
        /// </summary>
        public void ReviewManifest(Guid sessionId, Manifest manifest)
        {
            var contextCache = new DictionaryCache();

            var session = ValidateSession(sessionId);
            using (session?.UsingScope)
            {
                try
                {
                    // inspect the manifest, update its state...
                    manifest.Ready = true;

                    _logger.Debug<CurrentEnvironment>("ReviewManifest: started.");
                    // Entries missing from the target yield no signature, so the lookup below
                    // finds no entry for them.
                    var signatures = GetSignatures(manifest.Select(x => x.Udi), contextCache).ToDictionary(x => x.Udi, x => x);
                    foreach (var entry in manifest)
                    {
                        // Only Deploy and Skip are valid here. Any other mode aborts the review
                        // and fails the session.
                        if (entry.Mode != Manifest.EntryMode.Deploy && entry.Mode != Manifest.EntryMode.Skip)
                            throw new InvalidOperationException($"Invalid action '{entry.Mode}'.");

                        var sig = signatures.ContainsKey(entry.Udi) ? signatures[entry.Udi] : null;

                        if (sig == null)
                        {
                            // not there on target
                            // if entry has a checksum set it means we know the artifact on source, and
                            // that it is not supposed to be skipped - so a deploy request is waiting
                            // else it means that review was not run, mode=Deploy checksum=null - in
                            // which case we cannot be ready, everything has to be reviewed and updated

                            if (entry.Checksum == null)
                                manifest.Ready = false;
                        }
                        else if (entry.Checksum == null || entry.Checksum == sig.Checksum)
                        {
                            // if entry has no checksum then it is new, or it might have been set to
                            // deploy, but maybe with a checksum, or maybe not: un-checksumed is waiting
                            // for a review, and there is no point skipping reviewed, unchanged items

                            // anything that has the same checksum is to be skipped
                            entry.Mode = Manifest.EntryMode.Skip;
                        }
                        else
                        {
                            // changed = leave it as deploy, source checksum won't be updated
                            _logger.Debug<CurrentEnvironment>("Checksums don't match for entry {Entry}: {EntryChecksum}, {SignatureChecksum}", entry.Item.Udi, entry.Checksum, sig.Checksum);
                        }
                    }
                }
                catch
                {
                    session?.Complete(false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reviews a manifest.
        /// </summary>
        public Task ReviewManifestAsync(Guid sessionId, Manifest manifest, CancellationToken token)
        {
            ReviewManifest(sessionId, manifest);
            return Async.CompletedTask;
        }

        /// <summary>
        /// Updates a manifest.
        /// </summary>
        public void UpdateManifest(Guid sessionId, Manifest manifest, IEnumerable<string> exclude)
        {
            var contextCache = new DictionaryCache();

            var excludeH = new HashSet<string>();
            foreach (var u in exclude) excludeH.Add(u);

            var session = ValidateSession(sessionId);
            using (session?.UsingScope)
            {
                try
                {
                    // inspect the manifest, update its state...
                    manifest.Ready = true;

                    // Only deploy entries still lacking a checksum are expanded. Returning early
                    // keeps Ready set to true.
                    var list = manifest.Where(x => x.Mode == Manifest.EntryMode.Deploy && x.Checksum == null).Select(x => x.Item.Udi).ToList();
                    if (list.Count == 0)
                        return; // nothing to do

                    _logger.Debug<CurrentEnvironment>(string.Format("UpdateManifest: started with UDIs {0} to process.", list.Count));
                    var sigs = GetSignatures(list.Distinct(), contextCache);
                    _logger.Debug<CurrentEnvironment>(string.Format("UpdateManifest: got {0} signatures", sigs.Count));
                    // Cancellation is not supported here, so the expansion always runs to
                    // completion.
                    AddEntries(manifest, sigs, Enumerable.Empty<UdiWithOptions>(), excludeH, Worker.CurrentWork, CancellationToken.None);

                    _logger.Debug<CurrentEnvironment>("UpdateManifest: added entries");
                }
                catch
                {
                    session?.Complete(false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Updates a manifest.
        /// </summary>
        public Task UpdateManifestAsync(Guid sessionId, Manifest manifest, IEnumerable<string> exclude, CancellationToken token)
        {
            UpdateManifest(sessionId, manifest, exclude);
            return Async.CompletedTask;
        }

        #region Files

        /// <summary>
        /// Gets the maximum length of content in a single request.
        /// </summary>
        /// <param name="token">A cancellation token.</param>
        public Task<long> GetMaxRequestLengthAsync(CancellationToken token)
        {
            return Task.FromResult(DeployConstants.MaxRequestLength);
        }

        /// <summary>
        /// Uploads some files.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="udis">The identifiers of the entities the files belong to.</param>
        /// <param name="fileTypes">The file types collection to inspect.</param>
        /// <param name="maxLength">The maximum length of content to pack into a single request.</param>
        /// <param name="token">A cancellation token.</param>
        /// <remarks>Uploading files to the local environment itself is not supported.</remarks>
        public Task UploadFilesAsync(Guid sessionId, IEnumerable<StringUdi> udis, IFileTypeCollection fileTypes, long maxLength, CancellationToken token)
        {
            // not supported: deploying files locally to self is not a supported scenario
            throw new NotImplementedException();
        }

        /// <summary>
        /// Attempts to ping a remote environment from this environment.
        /// </summary>
        public async Task<bool> PingThat(Guid sessionId, Uri uri, CancellationToken token)
        {
            // Any failure, including an unreachable host, is reported as false rather than thrown.
            var remote = new RemoteUmbracoEnvironment(new ShallowEnvironmentInfo(uri));
            try
            {
                return await remote.PingThis(sessionId, token);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Attempts to ping this environment.
        /// </summary>
        public Task<bool> PingThis(Guid sessionId, CancellationToken token)
        {
            // throw if the id is invalid or if there is no work, or if the id does not match the
            // current's id : the work is targetted to another step in the session workflow

            if (sessionId == default(Guid)) throw new ArgumentException("Invalid session identifier.", nameof(sessionId));
            var work = Worker.CurrentWork;
            return Task.FromResult(work != null && work.Id == sessionId);
        }

        #endregion
        #endregion
        #endregion

        /// <inheritdoc />
        public Task<IEnumerable<Umbraco.Core.Models.Entities.DocumentEntitySlim>> GetContentTree(int parentId, CancellationToken token)
        {
            // Entities that are not DocumentEntitySlim come through as null elements rather than
            // being filtered out.
            return Task.FromResult(_entityService.GetChildren(parentId, Umbraco.Core.Models.UmbracoObjectTypes.Document).Select(x => x as Umbraco.Core.Models.Entities.DocumentEntitySlim));
        }

        /// <inheritdoc />
        public Task<IEnumerable<Umbraco.Core.Models.Entities.MediaEntitySlim>> GetMediaTree(int parentId, CancellationToken token)
        {
            return Task.FromResult(_entityService.GetChildren(parentId, Umbraco.Core.Models.UmbracoObjectTypes.Media).Select(x => x as Umbraco.Core.Models.Entities.MediaEntitySlim));
        }

        /// <inheritdoc/>
        public Task<IEnumerable<RemoteTreeNode>> GetEntityTree(string entityType, string parentId, CancellationToken token)
        {
            var detail = _transferEntityService.GetRegisteredEntityDetail(entityType);
            if (detail == null)
            {
                throw new InvalidOperationException("Cannot retrieve a tree for the entity " + entityType + " as it has not been registered.");
            }

            // A registered entity without a remote tree getter is rejected separately, so the two
            // failures give distinct messages.
            if (detail?.RemoteTree?.TreeNodeGetter == null)
            {
                throw new InvalidOperationException("Cannot retrieve a tree for the entity " + entityType + " does not have a tree node retrieval details registered.");
            }

            return Task.FromResult(detail.RemoteTree.TreeNodeGetter.Invoke(parentId));
        }

        /// <inheritdoc/>
        public Task<ContentSummaryModel> GetContentSummaryModel(Guid key, string culture, CancellationToken token)
        {
            var content = _contentService.GetById(key);
            // A content key that is not found gives a null model, not an exception.
            if (content == null)
                return Task.FromResult<ContentSummaryModel>(null);

            // the variant mapper is not public, so create and invoke it by reflection
            var variantMapper = Activator.CreateInstance(Type.GetType("Umbraco.Web.Models.Mapping.ContentVariantMapper, Umbraco.Web"), new object[] { _localizationService, _localizedTextService });
            var contentDisplay = new ContentItemDisplay();
            contentDisplay.Variants = (IEnumerable<ContentVariantDisplay>)ReflectionUtility.CallMethod(variantMapper, "Map", new object[] { content, new Umbraco.Core.Mapping.MapperContext(_umbracoMapper) });

            var variantDisplay = GetContentVariantDisplay(contentDisplay, culture);
            var writer = _userService.GetUserById(content.WriterId);

            Umbraco.Core.Models.IContent parent = null;
            // ParentId -1 marks a root item, which is shown as "(Root)".
            if (content.ParentId > Constants.System.Root)
                parent = _contentService.GetById(content.ParentId);

            // Fetches a single-item page only to get the total child count.
            _contentService.GetPagedChildren(content.Id, 0, 1, out var numberOfChildren);
            // Unpublished content has no published item, so its url comes out empty.
            var publishedContent = _umbracoContextAccessor.UmbracoContext.Content.GetById(content.Id);

            var model = new ContentSummaryModel
            {
                VariantDisplay = variantDisplay,
                NumberOfChildren = numberOfChildren,
                LastEditedByName = writer?.Name,
                ParentName = parent == null ? "(Root)" : parent.Name,
                Url = publishedContent?.Url(culture, UrlMode.Absolute) ?? string.Empty
            };

            return Task.FromResult(model);
        }

        private static ContentVariantDisplay GetContentVariantDisplay(ContentItemDisplay contentDisplay, string culture)
        {
            // Cultures are matched by ISO code ignoring case. A culture with no matching variant
            // gives null, while an empty culture falls back to the first variant.
            if (!string.IsNullOrEmpty(culture))
                return contentDisplay.Variants.FirstOrDefault(x => string.Equals(x.Language.IsoCode, culture, StringComparison.InvariantCultureIgnoreCase));

            return contentDisplay.Variants.FirstOrDefault();
        }
    }
}
