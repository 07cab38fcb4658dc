/*
 * Serves deploy requests on the local side: it manages sessions, builds and reviews manifests,
 * creates packages, processes them, and answers ping and tree queries. A session is the worker's
 * current work item. Most session methods first check the session id against it, then run inside
 * the work's scope and mark the work failed before rethrowing any error. A manifest is built from
 * Udis or ranges by loading signatures, which the signature repository holds for some entity
 * types, then following dependencies and relations round by round. CreatePackage orders deploy
 * entries topologically and reuses dependency artifacts that manifest building cached in the same
 * work's context. Package processing feeds artifacts to connectors in numbered passes, then
 * handles relations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Models.EntityBase;
using Umbraco.Core.Services;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Persistence;
using Umbraco.Deploy.ServiceConnectors;
using Umbraco.Deploy.Work;
using Umbraco.Deploy.WorkItems;

namespace Umbraco.Deploy.Environments
{
    /// <summary>
    /// Provides a local (server) implementation of <see cref="IUmbracoEnvironment"/>.
    /// </summary>
    public class LocalUmbracoEnvironment : IUmbracoEnvironment
    {
        /// <summary>
        /// Key for an IDictionary&lt;Udi, IArtifact&gt; in the current work's context items.
        /// AddEntries stores the dependency artifacts it has already loaded under this key, and
        /// CreatePackage reads the same entry so those artifacts are not loaded a second time.
        /// </summary>
        private const string EnvironmentArtifactsCacheKey = "environment-artifacts";

        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly WorkItemFactory _workItems;
        private readonly ILogger _logger;
        private readonly IEntityService _entityService;
        /// <summary>
        /// Persisted store of artifact signatures. It is only read or written for entity types
        /// accepted by CacheSignature, and signatures of trashed content are never written to it.
        /// </summary>
        private readonly ISignatureRepository _repository;
        /// <summary>
        /// AddRelations checks this for null, so relation gathering is skipped when no relator is
        /// supplied.
        /// </summary>
        private readonly ArtifactRelator _relator;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalUmbracoEnvironment"/> class.
        /// </summary>
        public LocalUmbracoEnvironment(IServiceConnectorFactory serviceConnectorFactory, ISignatureRepository repository, WorkEnvironment worker, WorkItemFactory workItemFactory, ArtifactRelator relator, ILogger logger, IEntityService entityService)
        {
            _serviceConnectorFactory = serviceConnectorFactory;
            _logger = logger;
            _entityService = entityService;
            _relator = relator;
            _repository = repository;
            _workItems = workItemFactory;
            Worker = worker;
        }

        /// <inheritdoc />
        public WorkEnvironment Worker { get; }

        /// <inheritdoc />
        public virtual SessionWorkItem ValidateSession(Guid sessionId)
        {
            // An empty id throws ArgumentException. After that the id must equal the worker's
            // current work id, or an InvalidOperationException is thrown.
            if (sessionId == default(Guid))
                throw new ArgumentException("Invalid session identifier.", nameof(sessionId));

            var current = Worker.CurrentWork;
            if (current == null)
                throw new InvalidOperationException("There is no current work.");
            if (current.Id != sessionId)
                throw new InvalidOperationException("Not the current work.");

            // When the current work is not a SessionWorkItem the result is null. Callers use the
            // null-conditional operator on it and treat that case as local work with no session to
            // complete.
            var sessionWork = current as SessionWorkItem;
            sessionWork?.Touch();
            return sessionWork;
        }

        #region Connectors

        /// <summary>
        /// Each overload narrows its argument to an entity type string, and the factory returns the
        /// connector registered for that type.
        /// </summary>
        private IServiceConnector ConnectorFor(IArtifactSignature art)
        {
            return ConnectorFor(art.Udi);
        }

        private IServiceConnector ConnectorFor(Udi udi)
        {
            return ConnectorFor(udi.EntityType);
        }

        private IServiceConnector ConnectorFor(string entityType)
        {
            return _serviceConnectorFactory.GetConnector(entityType);
        }

        #endregion

        /// <summary>
        /// Fills the manifest breadth first. Each round handles one list of signatures and collects
        /// the Udis they need, and the next round loads signatures for those Udis. Entries that
        /// already hold a checksum are skipped, which stops dependency cycles from looping forever.
        /// Cancellation breaks out of the loop and leaves a partial manifest.
        /// </summary>
        private void AddEntries(Manifest manifest, List<IArtifactSignature> sigs, HashSet<string> exclude, IDictionary<string, object> items, CancellationToken token)
        {
            // never add excluded atifacts or dependencies
            sigs.RemoveAll(x => exclude.Contains(x.Udi.EntityType));

            // The loop ends when a round yields no signatures. GetSignatures returns an empty list
            // both for no input and on cancellation.
            while (sigs.Any())
            {
                if (token.IsCancellationRequested) break;

                var deps = new List<Udi>();

                foreach (var sig in sigs)
                {
                    // in theory this wouldn't happen
                    if (sig.Udi.IsRoot) throw new InvalidOperationException("panic: cannot add an open udi here.");

                    // There are three cases. An entry with a checksum has already been handled. An
                    // entry with a null checksum is a placeholder left by an Exist-mode
                    // dependency, and it is promoted here to a full deploy entry. A Udi with no
                    // entry at all is added fresh.
                    var entry = manifest.Get(sig.Udi);
                    if (entry != null)
                    {
                        if (entry.Checksum != null)
                        {
                            // The same Udi reached twice must carry the same checksum, or the
                            // manifest would describe two versions of one artifact.
                            if (entry.Checksum != sig.Checksum)
                                throw new InvalidOperationException("Checksums do not match.");
                            // else the dependency is already deployed or skipped
                            continue;
                        }
                        else
                        {
                            entry.Mode = Manifest.EntryMode.Deploy;
                            entry.Checksum = sig.Checksum;
                            AddRelations(manifest, deps, sig.Udi);
                        }
                    }
                    else
                    {
                        manifest.Add(Manifest.EntryMode.Deploy, sig.Udi, sig.Checksum);
                        AddRelations(manifest, deps, sig.Udi);
                    }

                    // Any added or promoted entry marks the manifest as not ready. ReviewManifest
                    // and UpdateManifest set Ready to true before they check again.
                    manifest.Ready = false;

                    // For each dependency, we want to get it -> based upon their Udi
                    foreach (var dep in sig.Dependencies)
                    {
                        // should never happen, but has happened, and would end up generating a very weird error message
                        if (dep.Udi.IsRoot)
                            throw new InvalidOperationException($"panic: open udi in deps for {sig.Udi} - this should never happen.");

                        // not supposed to be there but... why not leave it in...
                        if (exclude.Contains(dep.Udi.EntityType))
                            continue;

                        // Unless settings say to ignore broken dependencies, each dependency is
                        // loaded now. A missing or trashed dependency then fails with a
                        // DependencyException naming both Udis, instead of failing later during
                        // processing.
                        if (UmbracoConfig.For.DeploySettings().IgnoreBrokenDependencies == false)
                        {
                            var depArt = ConnectorFor(dep.Udi).GetArtifact(dep.Udi);

                            if (depArt == null)
                            {
                                // we want to be nice and provide as much details as possible
                                //
                                // - get the artifact that depends on something we cannot find
                                //   so we can name it - by definition, that artifact should exist
                                // - get the entity id from the artifact - because we need to
                                //   generate some integer in order to pretend it works.
                                var art2 = ConnectorFor(sig.Udi).GetArtifact(sig.Udi);
                                throw new DependencyException(
                                    $"Entity {sig.Udi} (\"{art2.Name}\" - nodeId {art2.AsNodeId(_entityService)}) depends on entity {dep.Udi} which cannot be deployed, because it does not exist. For more information, see: https://our.umbraco.com/documentation/Umbraco-Cloud/Troubleshooting/Deployments/Dependency-Exceptions/", sig.Udi, dep.Udi);
                            }

                            // for content, we cannot include these.
                            var doc = depArt as ContentArtifactBase;

                            // Content in the recycle bin counts as undeployable even though its
                            // artifact exists.
                            if (doc != null && doc.Trashed)
                            {
                                var art2 = ConnectorFor(sig.Udi).GetArtifact(sig.Udi);
                                throw new DependencyException(
                                    $"Entity {sig.Udi} (\"{art2.Name}\" - nodeId {art2.AsNodeId(_entityService)}) depends on entity {dep.Udi} (\"{doc.Name}\") which cannot be deployed, because it is in the recycle bin. For more information, see: https://our.umbraco.com/documentation/Umbraco-Cloud/Troubleshooting/Deployments/Dependency-Exceptions/", sig.Udi, dep.Udi);

                            }

                            // The loaded dependency is kept in the per-work cache for
                            // CreatePackage. The dictionary is created on first use, and later
                            // writes for the same Udi overwrite the earlier value.
                            if (items.TryGetValue(EnvironmentArtifactsCacheKey, out var o))
                                ((IDictionary<Udi, IArtifact>) o)[dep.Udi] = depArt;
                            else
                                items[EnvironmentArtifactsCacheKey] = new Dictionary<Udi, IArtifact> {[dep.Udi] = depArt};
                        }

                        // Exist-mode dependencies only have to be present on the target. They get
                        // at most a placeholder entry with a null checksum and are never queued
                        // for the next round.
                        if (dep.Mode == ArtifactDependencyMode.Exist)
                        {
                            // we are not going to get it
                            // do not record it if not already there (for instance skipped) otherwise the plan
                            //  will end up containing this dependency, which then cannot be skipped because
                            //  something depends on it - in essence, do not propagate weak dependencies
                            entry = manifest.Get(dep.Udi);
                            if (entry == null)
                                manifest.Add(Manifest.EntryMode.Deploy, dep.Udi, null);
                        }
                        else
                        {
                            // Any other mode queues the dependency, so the next round loads its
                            // signature and adds it as a full deploy entry.
                            deps.Add(dep.Udi);
                        }
                    }
                }

                // next iteration will process dependencies
                sigs = GetSignatures(deps.Where(x => !exclude.Contains(x.EntityType)), token);
            }
        }

        /// <summary>
        /// Adds the Weak and Strong relations of a Guid-based Udi to the manifest, once each,
        /// matching on type, source and target. A Udi that is not Guid-based, or a missing relator,
        /// adds nothing.
        /// </summary>
        private void AddRelations(Manifest manifest, ICollection<Udi> deps, Udi udi)
        {
            if (_relator == null) return;

            var guidUdi = udi as GuidUdi;
            if (guidUdi == null) return;

            foreach (var relation in _relator.GetRelations(guidUdi))
            {
                if (relation.Mode != RelationMode.Weak && relation.Mode != RelationMode.Strong) continue;

                if (manifest.Relations.Any(x => x.TypeUdi == relation.TypeUdi && x.SourceUdi == relation.SourceUdi && x.TargetUdi == relation.TargetUdi))
                    continue;

                manifest.Relations.Add(relation);

                // beware! we still have to do something with dependencies here, otherwise if only a relation
                // is selected, the deployed artifacts *related* will not be deployed, like, ContentTypes
                if (relation.Mode != RelationMode.Weak)
                {
                    // For a strong relation, the relation type and the other end of the relation
                    // are queued as dependencies. For example, a relation from A to B found while
                    // adding A queues its type Udi and B.
                    deps.Add(relation.TypeUdi);
                    deps.Add(relation.SourceUdi == guidUdi ? relation.TargetUdi : relation.SourceUdi);
                }
            }
        }

        /// <summary>
        /// Example: five Udis, three of cacheable types and two not. The repository is asked only
        /// for the three. If it returns two, the count 2 is not 5, so the missing cacheable Udi is
        /// built from its connector and stored unless it is trashed content. Three signatures are
        /// still short of five, so the remaining Udis, here the two uncacheable ones, are built
        /// from connectors too. A Udi whose artifact does not exist yields no signature, so the
        /// result can be shorter than the input.
        /// </summary>
        private List<IArtifactSignature> GetSignatures(IEnumerable<Udi> udis, CancellationToken token = default(CancellationToken))
        {
            // Cancellation is only checked when a real token is passed, since a default token can
            // never be cancelled. On cancellation an empty list is returned rather than a partial
            // one.
            var checkCancelled = token != default(CancellationToken);

            // The input is turned into an array once because it is enumerated several times below.
            var udisA = udis.ToArray();
            if (udisA.Length == 0)
                return new List<IArtifactSignature>();

            var udisB = udisA.Where(CacheSignature).ToArray();
            var sigs = _repository.GetSignatures(udisB).ToList();
            if (sigs.Count == udisA.Length)
                return sigs;
            var missing = udisB.Except(sigs.Select(x => x.Udi));

            // if we can't find a signature in the signature repository
            // use the connector to get the artifact, build a signature

            var artifacts = new List<IArtifactSignature>();
            foreach (var udi in missing)
            {
                var sig = ConnectorFor(udi).GetArtifact(udi);
                if (sig != null)
                    artifacts.Add(sig);

                if (checkCancelled && token.IsCancellationRequested)
                    return new List<IArtifactSignature>();
            }

            var trashed = artifacts.OfType<ContentArtifactBase>().Where(x => x.Trashed);
            // Trashed content signatures are returned to the caller but never persisted, the same
            // rule GetArtifactSignature follows.
            _repository.SetSignatures(artifacts.Except(trashed));
            sigs.AddRange(artifacts);

            if (sigs.Count == udisA.Length)
                return sigs;

            // Covers Udis of uncacheable types, which never reach the repository, and any Udi that
            // still has no signature.
            foreach (var udi in udisA.Except(sigs.Select(x => x.Udi)))
            {
                var sig = ConnectorFor(udi).GetArtifact(udi);
                if (sig != null)
                    sigs.Add(sig);

                if (checkCancelled && token.IsCancellationRequested)
                    return new List<IArtifactSignature>();
            }

            return sigs;
        }

        /// <summary>
        /// Lazily maps distinct Udis to artifacts and drops those that do not exist. The open-Udi
        /// check therefore throws only when the sequence is enumerated, not when this method is
        /// called.
        /// </summary>
        internal IEnumerable<IArtifact> GetArtifacts(IEnumerable<Udi> udis)
        {
            return udis.Distinct().Select(x =>
            {
                if (x.IsRoot) throw new ArgumentException("panic: one of the argument udis is an open udi.", nameof(udis));
                return ConnectorFor(x).GetArtifact(x);
            }).WhereNotNull();
        }

        /// <summary>
        /// Builds a fresh signature from the current artifact and bypasses the repository. Returns
        /// null when the artifact does not exist.
        /// </summary>
        internal IArtifactSignature CreateArtifactSignature(Udi udi)
        {
            var art = ConnectorFor(udi).GetArtifact(udi);
            if (art == null) return null;
            return new ArtifactSignature(art.Udi, art.Checksum,  art.Dependencies);
        }

        /// <summary>
        /// The artifact itself is returned as its own signature.
        /// </summary>
        internal IArtifactSignature CreateArtifactSignature(IEntity entity)
        {
            return CreateArtifact(entity);
        }

        /// <summary>
        /// The connector is chosen by the entity's Udi type. It builds the artifact from the entity
        /// instance rather than by looking it up by Udi.
        /// </summary>
        internal IArtifact CreateArtifact(IEntity entity)
        {
            var udi = entity.GetUdi();
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(entity);
        }

        /// <summary>
        /// Read-through lookup. Uncacheable types are always rebuilt from their connector.
        /// Cacheable ones come from the repository first; otherwise they are built from the
        /// connector and then stored, except trashed content, which is returned but not stored.
        /// </summary>
        internal IArtifactSignature GetArtifactSignature(Udi udi)
        {
            // may return null if the artifact was not found

            // if not a cachable type, just create it and return it
            if (CacheSignature(udi) == false)
                return CreateArtifactSignature(udi);

            var sig = _repository.GetSignature(udi);
            if (sig != null)
                return sig;

            var art = ConnectorFor(udi).GetArtifact(udi);
            if (art == null)
                return null;

            sig = new ArtifactSignature(art.Udi, art.Checksum, art.Dependencies);

            var doc = art as ContentArtifactBase;
            if (doc == null || doc.Trashed == false) // never store trashed artifacts
                _repository.SetSignature(sig);

            return sig;
        }

        /// <summary>
        /// Lists the entity types whose signatures are persisted in the repository. Every other
        /// type is rebuilt from its connector on each request.
        /// </summary>
        private static bool CacheSignature(Udi udi)
        {
            // what we have in cache is ArtifactSignature which contains some meta-data
            // so really, we cache signatures, not artifacts

            // cache what's cachable

            var type = udi.EntityType;
            switch (type)
            {
                case "document":
                case "media":
                case "member":
                case "document-blueprint":

                case "template":

                case "document-type":
                case "media-type":
                case "member-type":

                case "data-type":

                case "document-type-container":
                case "media-type-container":
                case "data-type-container":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs artifacts in numbered passes. ProcessInit gives each artifact a state whose
        /// NextPass is its first pass, or a negative number when it needs none. Each loop runs the
        /// current pass for every state waiting on it, then takes the lowest non-negative NextPass
        /// left as the next pass. Example: states at 2 and 4 run pass 2 first; if Process sets the
        /// first state to 6, pass 4 runs next, then pass 6.
        /// </summary>
        internal void ProcessArtifacts(IEnumerable<IArtifact> arts, IDeployContext context, CancellationToken token)
        {
            if (arts == null) throw new ArgumentNullException(nameof(arts));
            if (context == null) throw new ArgumentNullException(nameof(context));

            // int.MaxValue means no pass is pending. If no state asks for a pass, the value stays
            // there and the loop below does not run.
            var pass = int.MaxValue;
            // ToArray forces every ProcessInit call, and with it the starting pass, to complete
            // before the first pass begins.
            var states = arts.WhereNotNull()
                .Select(x =>
                {
                    try
                    {
                        var s = ConnectorFor(x).ProcessInit(x, context);
                        if (s.NextPass >= 0 && s.NextPass < pass)
                            pass = s.NextPass;
                        return s;
                    }
                    catch (Exception ex)
                    {
                        // Failures are wrapped with the artifact's Udi so callers can tell which
                        // artifact failed.
                        throw new ProcessArtifactException(x.Udi, $"ProcessInit failed for artifact {x.Udi}.", ex);
                    }
                })
                .ToArray();

            while (pass < int.MaxValue)
            {
                _logger.Debug<LocalUmbracoEnvironment>(() => $"ProcessArtifacts pass #{pass}.");
                var nextPass = int.MaxValue;

                foreach (var state in states)
                {
                    // Cancellation returns without error and leaves the later passes unrun.
                    if (token.IsCancellationRequested) return;

                    if (state.NextPass == pass)
                    {
                        try
                        {
                            state.Connector.Process(state, context, pass);
                        }
                        catch (Exception ex)
                        {
                            throw new ProcessArtifactException(state.Artifact.Udi, $"Process pass #{pass} failed for artifact {state.Artifact.Udi}.", ex);
                        }
                    }

                    // NextPass is read after Process, so a state rescheduled during this pass is
                    // counted when choosing the next pass.
                    if (state.NextPass >= 0 && state.NextPass < nextPass)
                        nextPass = state.NextPass;
                }

                pass = nextPass;
            }
        }

        /// <summary>
        /// Delegates to the relator. ProcessPackageAsync calls this only after every artifact pass
        /// has finished.
        /// </summary>
        internal void ProcessRelations(IEnumerable<IArtifact> arts, IEnumerable<Relation> relations, IDeployContext context, CancellationToken token)
        {

            _relator.ProcessRelations(arts, relations, token);
        }

        #region IUmbracoEnvironment

        /// <inheritdoc />
        public static event EventHandler<FailInfos> RemoteFailed;

        /// <inheritdoc />
        public static event EventHandler<CompleteInfos> RemoteCompleted;


        /// <inheritdoc />
        public void BeginSession(Guid sessionId)
        {
            // Starts a new session work item on the worker, using the session timeout from deploy
            // settings.
            Worker.Begin(_workItems.CreateSession(sessionId), UmbracoConfig.For.DeploySettings().SessionTimeout);
        }

        /// <inheritdoc />
        public Task BeginSessionAsync(Guid sessionId, CancellationToken token)
        {
            // Runs synchronously; the returned task is already complete. The other Task-returning
            // wrappers below work the same way.
            BeginSession(sessionId);
            return Async.CompletedTask;
        }

        public void CompleteSession(Guid sessionId)
        {
            // A null result means the current work is not a session, so there is nothing to
            // complete.
            var work = ValidateSession(sessionId);
            if (work == null) // 'local'
                return;

            // because we are completing explicitely, we should make sure
            // to let exceptions flow
            using (work.UsingScope)
            {
                // Completion errors reach the caller here. If Complete(true) throws,
                // Complete(false) is attempted and its own exceptions are ignored. The original
                // exception is then rethrown.
                try
                {
                    work.Complete(true);
                }
                catch
                {
                    try { work.Complete(false); }
                    catch { /* anything - who cares */ }
                    throw;
                }
            }
        }

        public void BeginCompleteSession(Guid sessionId)
        {
            // explicitly do NOT care about any failures when completing
            // in async mode, because we assume the completion was perform
            // ed after the main task (in our case, copying etc)
            var work = ValidateSession(sessionId);
            // Unlike CompleteSession, no scope is opened and no failed completion is attempted;
            // only the work's complete action is run.
            work?.ExecuteCompleteAction();
        }

        /// <inheritdoc />
        public void CompleteSession(Guid sessionId, CompleteInfos infos)
        {
            // RemoteCompleted is raised only after completion returns. If CompleteSession throws,
            // the event is not raised.
            CompleteSession(sessionId);
            RemoteCompleted?.Invoke(this, infos);
        }

        /// <inheritdoc />
        public void BeginCompleteSession(Guid sessionId, CompleteInfos infos)
        {
            // explicitly do NOT care about any failures when completing
            // in async mode, because we assume the completion was perform
            // ed after the main task (in our case, copying etc)
            BeginCompleteSession(sessionId);
            // The event is raised after the complete action returns.
            RemoteCompleted?.Invoke(this, infos);
        }

        /// <inheritdoc />
        public Task CompleteSessionAsync(Guid sessionId, CancellationToken token)
        {
            CompleteSession(sessionId);
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public Task CompleteSessionAsync(Guid sessionId, CompleteInfos infos, CancellationToken token)
        {
            CompleteSession(sessionId, infos);
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public void AbortSession(Guid sessionId)
        {
            // Aborting goes straight to the worker with the given id; ValidateSession is not
            // called.
            Worker.Abort(sessionId);
        }

        /// <inheritdoc />
        public void AbortSession(Guid sessionId, FailInfos infos)
        {
            // RemoteFailed listeners are notified before the work is aborted. Both events are
            // static, so their subscribers receive notifications from every instance.
            RemoteFailed?.Invoke(this, infos);
            Worker.Abort(sessionId);
        }

        /// <inheritdoc />
        public Task AbortSessionAsync(Guid sessionId, CancellationToken token)
        {
            AbortSession(sessionId);
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public Task AbortSessionAsync(Guid sessionId, FailInfos infos, CancellationToken token)
        {
            AbortSession(sessionId, infos);
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public void Report(Guid sessionId, CompleteInfos infos)
        {
            // FailInfos arrives typed as CompleteInfos, so it is tested for first. A failure
            // report raises only RemoteFailed.
            if (infos is FailInfos f)
            {
                RemoteFailed?.Invoke(this, f);
            }
            else
            {
                RemoteCompleted?.Invoke(this, infos);
            }
        }

        /// <inheritdoc />
        public Task ReportAsync(Guid sessionId, CompleteInfos infos, CancellationToken token)
        {
            Report(sessionId, infos);
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public IArtifact GetArtifact(Guid sessionId, Udi udi)
        {
            // A using statement over a null resource is allowed and disposes nothing, so
            // non-session work runs without a scope. An error marks session work as failed before
            // it is rethrown.
            var work = ValidateSession(sessionId);
            using (work?.UsingScope)
            {
                try
                {
                    return ConnectorFor(udi).GetArtifact(udi);
                }
                catch
                {
                    work?.Complete(false);
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public Task<IArtifact> GetArtifactAsync(Guid sessionId, Udi udi, CancellationToken token)
        {
            // Reads the artifact directly, without session validation or a scope.
            return Task.FromResult(ConnectorFor(udi).GetArtifact(udi));
        }

        /// <inheritdoc />
        public Package CreatePackage(Guid sessionId, Manifest manifest)
        {
            var work = ValidateSession(sessionId);

            using (work?.UsingScope)
            {
                try
                {
                    // get ALL signatures corresponding to all manifest entries
                    // get ALL udis, too, whether we deploy them or not
                    var sigs = GetSignatures(manifest.Entries.Select(x => x.Udi));

                    // sort the signatures, based on dependencies
                    // only for those that are not skipped
                    var sorter = new TopoGraph<Udi, IArtifactSignature>(sig => sig.Udi, sig => sig.Dependencies.Where(x => x.Ordering).Select(x => x.Udi));
                    // Signatures of skipped entries are sorted as well, so ordering through them
                    // still counts. Only dependencies flagged with Ordering become edges in the
                    // graph.
                    sorter.AddItems(sigs);

                    var afs = sorter.GetSortedItems(true, false, false).Select(x => x.Udi);
                    // Only Deploy entries go into the package. Filtering the sorted sequence keeps
                    // the topological order.
                    var deployUdis = manifest.Entries.Where(x => x.Mode == Manifest.EntryMode.Deploy).Select(x => x.Udi).ToList();

                    // get sorted udis of artifacts to deploy, then get the artifacts
                    var udis = afs.Where(x => deployUdis.Contains(x));

                    // get artifacts - but try the cache first
                    var cache = Worker.CurrentWork.Context.Items.TryGetValue(EnvironmentArtifactsCacheKey, out var o)
                        ? (IDictionary<Udi, IArtifact>)o
                        : null;

                    // When the context cache filled by AddEntries exists, only deploy Udis not yet
                    // cached are loaded and added to it. The sorted Udis are then mapped through
                    // the cache. Without the cache, artifacts are loaded directly in sorted order.
                    IArtifact[] arts;
                    if (cache == null)
                    {
                        // it is not supposed to happen, but then, why not support it
                        arts = GetArtifacts(udis).ToArray();
                    }
                    else
                    {
                        // only those that are not already in cache
                        var udis2 = deployUdis.Where(x => !cache.ContainsKey(x)).ToArray();
                        foreach (var art in GetArtifacts(udis2))
                            cache[art.Udi] = art;

                        arts = udis.Select(x => cache[x]).ToArray();
                    }

                    // Relations are passed through from the manifest unchanged.
                    return new Package { Artifacts = arts, Relations = manifest.Relations };
                }
                catch
                {
                    work?.Complete(false);
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public Task<Package> CreatePackageAsync(Guid sessionId, Manifest manifest, CancellationToken token)
        {
            return Task.FromResult(CreatePackage(sessionId, manifest));
        }

        /// <inheritdoc />
        public void ProcessPackage(Guid sessionId, Package package)
        {
            // Blocks on the async version. That version finishes its work before returning a task,
            // so the wait ends at once.
            ProcessPackageAsync(sessionId, package, CancellationToken.None).Wait();
        }

        /// <inheritdoc />
        public Task ProcessPackageAsync(Guid sessionId, Package package, CancellationToken token)
        {
            var work = ValidateSession(sessionId);
            using (work?.UsingScope)
            {
                try
                {
                    IFileSource fileSource;
                    // FileSourceInfos is compared with two marker values. NoFileSource gives an
                    // empty file source, TempFileSource uses the session work's temporary files,
                    // and any other value describes a remote source for this session.
                    if (package.FileSourceInfos == Package.NoFileSource) // no file source
                    {
                        fileSource = new NullFileSource();
                    }
                    else if (package.FileSourceInfos == Package.TempFileSource) // local temp file source
                    {
                        fileSource = work.TempFileSource;
                    }
                    else
                    {
                        fileSource = new RemoteFileSource(sessionId, package.FileSourceInfos);
                    }

                    // One context carries the session id, file source and token to every connector
                    // and every pass.
                    var context = new DeployContext()
                    {
                        SessionId = sessionId,
                        FileSource = fileSource,
                        CancellationToken = token
                    };

                    // Relations are processed only after all artifact passes have finished.
                    ProcessArtifacts(package.Artifacts, context, token);
                    ProcessRelations(package.Artifacts, package.Relations, context, token);

                    return Async.CompletedTask;
                }
                catch
                {
                    work?.Complete(false);
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public Manifest CreateManifest(Guid sessionId, IEnumerable<Udi> udis, IEnumerable<string> exclude)
        {
            // CreateManifestAsync is not an async method, so its exceptions are thrown directly
            // and .Result returns immediately.
            return CreateManifestAsync(sessionId, udis, exclude, CancellationToken.None).Result;
        }

        /// <inheritdoc />
        public Task<Manifest> CreateManifestAsync(Guid sessionId, IEnumerable<Udi> udis, IEnumerable<string> exclude, CancellationToken token)
        {

            // Exclusions are entity type names. A set gives fast lookups in the filters here and
            // in AddEntries.
            var excludeH = new HashSet<string>();
            foreach (var s in exclude)
                excludeH.Add(s);

            var work = ValidateSession(sessionId);
            using (work?.UsingScope)
            {
                try
                {
                    // Udis of excluded types are removed and duplicates dropped before any
                    // signature is loaded.
                    udis = udis.Where(x => !excludeH.Contains(x.EntityType)).Distinct();

                    var sigs = GetSignatures(udis, token);
                    var manifest = new Manifest();
                    // The work's context items are passed in so that dependencies loaded here are
                    // cached for CreatePackage in the same work.
                    AddEntries(manifest, sigs, excludeH, Worker.CurrentWork.Context.Items, token);

                    return Task.FromResult(manifest);
                }
                catch
                {
                    work?.Complete(false);
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public Manifest CreateManifest(Guid sessionId, IEnumerable<UdiRange> ranges, IEnumerable<string> exclude)
        {
            return CreateManifestAsync(sessionId, ranges, exclude, CancellationToken.None).Result;
        }

        /// <inheritdoc />
        public Task<Manifest> CreateManifestAsync(Guid sessionId, IEnumerable<UdiRange> ranges, IEnumerable<string> exclude, CancellationToken token)
        {
            var excludeH = new HashSet<string>();
            foreach (var s in exclude)
                excludeH.Add(s);

            var work = ValidateSession(sessionId);
            using (work?.UsingScope)
            {
                try
                {
                    var udis = new List<Udi>();
                    // Each range is expanded into concrete Udis by the connector for its entity
                    // type, all appended to one list.
                    foreach (var range in ranges)
                        ConnectorFor(range.EntityType).Explode(range, udis);

                    udis = udis.Where(x => !excludeH.Contains(x.EntityType)).Distinct().ToList();

                    var sigs = GetSignatures(udis, token);
                    var manifest = new Manifest();
                    AddEntries(manifest, sigs, excludeH, Worker.CurrentWork.Context.Items, token);

                    return Task.FromResult(manifest);
                }
                catch
                {
                    work?.Complete(false);
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public void ReviewManifest(Guid sessionId, Manifest manifest)
        {
            var work = ValidateSession(sessionId);
            using (work?.UsingScope)
            {
                try
                {
                    // Ready starts true and is cleared only for entries that cannot be resolved
                    // here.
                    manifest.Ready = true;

                    // An artifact that does not exist here has no signature, so its Udi is simply
                    // absent from the dictionary.
                    var diffsigs = GetSignatures(manifest.Select(x => x.Udi))
                        .ToDictionary(x => x.Udi, x => x);

                    foreach (var entry in manifest)
                    {
                        // Only Deploy and Skip are accepted; any other mode aborts the review.
                        if (entry.Mode != Manifest.EntryMode.Deploy && entry.Mode != Manifest.EntryMode.Skip)
                            throw new InvalidOperationException($"Invalid action '{entry.Mode}'.");

                        // Not present here with no checksum is a placeholder that must exist but
                        // does not, so the manifest is not ready. Present with no checksum, or
                        // with a checksum equal to the local one (source X, local X), becomes
                        // Skip. Present with a different checksum keeps its mode and is updated.
                        var o = diffsigs.ContainsKey(entry.Udi) ? diffsigs[entry.Udi] : null; // o = null if artifact does not exist here
                        if (o == null)
                        {
                            // cannot skip if it does not exist here
                            if (entry.Checksum == null)
                                manifest.Ready = false;
                        }
                        else if (entry.Checksum == null || entry.Checksum == o.Checksum)
                        {
                            // skip if we don't need adding or updating
                            entry.Mode = Manifest.EntryMode.Skip;
                        }

                        // else, we have to update
                    }
                }
                catch
                {
                    work?.Complete(false);
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public Task ReviewManifestAsync(Guid sessionId, Manifest manifest, CancellationToken token)
        {
            ReviewManifest(sessionId, manifest);
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public void UpdateManifest(Guid sessionId, Manifest manifest, IEnumerable<string> exclude)
        {
            var excludeH = new HashSet<string>();
            foreach (var s in exclude)
                excludeH.Add(s);

            var work = ValidateSession(sessionId);
            using (work?.UsingScope)
            {
                try
                {
                    // Ready is set first. It stays true when there is nothing to expand, or when
                    // the placeholders' artifacts are not found here.
                    manifest.Ready = true;

                    // Placeholders are Deploy entries with a null checksum, such as those left for
                    // Exist-mode dependencies. Passing their signatures through AddEntries fills
                    // in checksums and adds their own dependencies.
                    var udis = manifest.Where(x => x.Mode == Manifest.EntryMode.Deploy && x.Checksum == null).Select(x => x.Udi).ToList();
                    if (udis.Count == 0) return;

                    var sigs = GetSignatures(udis.Distinct());
                    // AddEntries clears Ready for every entry it fills in, so the manifest must be
                    // reviewed again.
                    AddEntries(manifest, sigs, excludeH, Worker.CurrentWork.Context.Items, CancellationToken.None);
                }
                catch
                {
                    work?.Complete(false);
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public Task UpdateManifestAsync(Guid sessionId, Manifest manifest, IEnumerable<string> exclude, CancellationToken token)
        {
            UpdateManifest(sessionId, manifest, exclude);
            return Async.CompletedTask;
        }

        /// <inheritdoc />
        public async Task<long> GetMaxRequestLengthAsync(CancellationToken token)
        {
            // Returns the fixed limit from DeployConstants; nothing is awaited.
            return DeployConstants.MaxRequestLength;
        }

        /// <inheritdoc />
        public async Task<bool> PingThat(Guid sessionId, Uri uri, CancellationToken token)
        {
            // kind of dumb to create a client connector, but hey...
            var remote = new RemoteUmbracoEnvironment(uri);
            try
            {
                // Asks the remote environment at the given address whether it holds this session.
                // Any exception counts as false.
                return await remote.PingThis(sessionId, token);
            }
            catch
            {
                return false;
            }
        }

        /// <inheritdoc />
        public Task<bool> PingThis(Guid sessionId, CancellationToken token)
        {
            // Unlike ValidateSession, this does not throw for a missing or different current work;
            // it reports false instead and does not touch the work.
            if (sessionId == default(Guid))
                throw new ArgumentException("Invalid session identifier.", nameof(sessionId));

            var current = Worker.CurrentWork;
            return Task.FromResult(current != null && current.Id == sessionId);
        }

        /// <inheritdoc />
        public Task<List<SlimTreeNode>> GetContentTree(int parentId, CancellationToken token)
        {
            // Lists the document children of parentId as light tree nodes. Each Udi is built from
            // the child's key, and the icon and HasChildren come from the UmbracoEntity view of
            // the child.
            var children = _entityService.GetChildren(parentId, UmbracoObjectTypes.Document);

            var nodes = new List<SlimTreeNode>();

            foreach (var child in children)
            {
                var entity = child as UmbracoEntity;
                var slim = new SlimTreeNode
                {
                    Id = child.Id,
                    Name = child.Name,
                    ParentId = child.ParentId,
                    Path = child.Path,
                    Udi = Udi.Create(Constants.UdiEntityType.Document, child.Key),
                    Icon = entity.ContentTypeIcon,
                    HasChildren = entity.HasChildren
                };
                nodes.Add(slim);
            }

            return Task.FromResult(nodes);
        }

        /// <inheritdoc />
        public Task<List<SlimTreeNode>> GetMediaTree(int parentId, CancellationToken token)
        {
            // Same as the content tree, but for media children, with media Udis.
            var children = _entityService.GetChildren(parentId, UmbracoObjectTypes.Media);

            var nodes = new List<SlimTreeNode>();

            foreach (var child in children)
            {
                var entity = child as UmbracoEntity;
                var slim = new SlimTreeNode
                {
                    Id = child.Id,
                    Name = child.Name,
                    ParentId = child.ParentId,
                    Path = child.Path,
                    Udi = Udi.Create(Constants.UdiEntityType.Media, child.Key),
                    Icon = entity.ContentTypeIcon,
                    HasChildren = entity.HasChildren
                };
                nodes.Add(slim);
            }

            return Task.FromResult(nodes);
        }

        #endregion
    }
}
