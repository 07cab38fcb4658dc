/*
 * Serves back-office Web API actions that manage a per-user transfer queue, start deployments and
 * restores as background work items, and answer UI lookups about entity types, progress, license
 * and feedback level. Deploy and restore actions follow one path: check model state (and usually
 * the license), resolve the remote environment from a URL plus the EnvironmentController service
 * path, build a work item through the factory, stamp the current user as owner, begin it on the
 * shared worker and return its id as sessionId. Clients then poll GetStatus with that id. The
 * transfer queue, keyed by user id, is the state shared by AddToQueue, GetQueue, RemoveFromQueue,
 * ClearQueue and Deploy, and Deploy empties it only after a completed run. Queued or posted items
 * are expanded into concrete UDIs by service connectors and merged so each UDI appears once with
 * its cultures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Cache;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Exceptions;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Mvc;
using Umbraco.Deploy.Security;
using Umbraco.Deploy.UI.Filters;
using Umbraco.Deploy.UI.Models;
using Umbraco.Deploy.Work;
using Umbraco.Deploy.Work.WorkItems;
using Umbraco.Deploy.Transfer;
using Umbraco.Deploy.Transfer.Queue;
using Umbraco.Web;
using Umbraco.Web.Security;
using Umbraco.Web.WebApi;

namespace Umbraco.Deploy.UI.Controllers
{
    /// <summary>
    /// Both attributes apply to every action of the derived controllers; the actions below throw on
    /// bad input and leave the handling of those exceptions to the filter and the Web API pipeline.
    /// </summary>
    [DeployControllerConfiguration]
    [DeployExceptionFilter]
    public abstract class UiControllerBase : UmbracoApiController
    {
        private readonly IRuntimeState _runtimeState;
        private readonly IEntityService _entityService;
        private readonly IWorkItemFactory _workItemFactory;
        /// <summary>
        /// The environment's Worker runs every deploy and restore work item; IsBusy, GetStatus and
        /// all the actions that start work go through this one instance.
        /// </summary>
        private readonly CurrentEnvironment _currentEnvironment;
        private readonly IRetrieveUserPermissions _userPermissionService;
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        /// <summary>
        /// Not a constructor parameter: it is taken from the container when the controller is
        /// built.
        /// </summary>
        private readonly ILicensing _licensing;
        private readonly IExtractEnvironmentInfo _environmentInfoExtractor;
        private readonly ITransferEntityService _transferEntityService;
        private readonly IMemberTypeService _memberTypeService;
        /// <summary>
        /// Holds queued UdiRange items per user id; every queue action passes CurrentUserId so
        /// users never see each other's entries.
        /// </summary>
        private readonly ITransferQueue _transferQueue;

        /// <summary>
        /// Delegates to the full constructor and takes the transfer queue from the container
        /// instead of a parameter.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        protected UiControllerBase(IRuntimeState runtimeState, IEntityService entityService, AppCaches appCaches, IWorkItemFactory workItemFactory, IServiceConnectorFactory serviceConnectorFactory, CurrentEnvironment currentEnvironment, IRetrieveUserPermissions userPermissionService, IExtractEnvironmentInfo environmentInfoExtractor, ITransferEntityService transferEntityService, IMemberTypeService memberTypeService, Umbraco.Core.Composing.IFactory factory)
            : this(runtimeState, entityService, workItemFactory, serviceConnectorFactory, currentEnvironment, userPermissionService, environmentInfoExtractor, transferEntityService, memberTypeService, factory, factory.GetInstance<ITransferQueue>())
        { }

        protected UiControllerBase(IRuntimeState runtimeState, IEntityService entityService, IWorkItemFactory workItemFactory, IServiceConnectorFactory serviceConnectorFactory, CurrentEnvironment currentEnvironment, IRetrieveUserPermissions userPermissionService, IExtractEnvironmentInfo environmentInfoExtractor, ITransferEntityService transferEntityService, IMemberTypeService memberTypeService, Umbraco.Core.Composing.IFactory factory, ITransferQueue transferQueue)
        {
            _runtimeState = runtimeState;
            _entityService = entityService;
            _workItemFactory = workItemFactory;
            _currentEnvironment = currentEnvironment;
            _userPermissionService = userPermissionService;
            _environmentInfoExtractor = environmentInfoExtractor;
            _serviceConnectorFactory = serviceConnectorFactory;
            _transferEntityService = transferEntityService;
            _memberTypeService = memberTypeService;
            _transferQueue = transferQueue;
            // The container passed in must be able to supply ILicensing at construction time, or
            // building the controller fails here.
            _licensing = factory.GetInstance<ILicensing>();
        }

        private const string DeployQueueCacheKeyPrefix = "DeployQueue_";
        /// <summary>
        /// Joined with the username to form the runtime-cache key, so "admin" is cached under
        /// DeployMessageLevel_admin and every user without a name shares
        /// DeployMessageLevel_unknown.
        /// </summary>
        private const string DeployUserMessageLevelPrefix = "DeployMessageLevel_";

        /// <summary>
        /// Read from the global configuration on every access rather than kept in a field.
        /// </summary>
        private IDeploySettings DeploySettings => Umbraco.Core.Composing.Current.Configs.DeploySettings();

        /// <summary>
        /// Blocks on the asynchronous user id lookup each time it is read; Deploy copies it into a
        /// local before registering its continuation, which runs after the request may have ended.
        /// </summary>
        private int CurrentUserId => Security.GetUserId().Result;

        /// <summary>
        /// Runs the license check first when asked, then turns binding errors into an exception. A
        /// single error rethrows its own exception; two or more are wrapped, so two failed fields
        /// give an AggregateException with two inner exceptions.
        /// </summary>
        private void ValidateModel(bool checkLicense = true)
        {
            if (checkLicense)
                _licensing.ValidateWithStatus();

            if (ModelState.IsValid)
                return;
            var exceptions = ModelState.SelectMany(v => v.Value.Errors.Select(e => e.Exception)).ToArray();
            throw (exceptions.Length == 1 ? exceptions[0] : new AggregateException("Invalid request.", exceptions));
        }

        /// <summary>
        /// Checks if there is a <see cref="SourceDeployWorkItem"/> currently running
        /// </summary>
        [HttpGet]
        public IHttpActionResult IsBusy()
        {
            // Any deploy or restore running on the shared worker yields 417 Expectation Failed
            // rather than an error body; an idle worker yields 200.
            if (_currentEnvironment.Worker.Busy == false)
                return Ok();

            return StatusCode(HttpStatusCode.ExpectationFailed);
        }

        /// <summary>
        /// Starts a deploy process for the items currently queued to a user
        /// </summary>
        /// <returns>
        /// http status code 200 if the sessionId returned in the body is valid, else the initialisation failed
        /// </returns>
        [HttpPost]
        public HttpResponseMessage Deploy(DeployModel model)
        {
            // Deploy also validates the license, unlike the queue actions.
            ValidateModel();

            // cannot deploy empty queue
            if (_transferQueue.IsEmpty(CurrentUserId))
                throw new EnvironmentException("There is nothing in the queue to deploy.");

            // get the list of items to queue
            // check security on every selected item, skip those who aren't allowed to go down
            var itemsToDeploy = GetItemsToDeploy(_transferQueue.Get(CurrentUserId), _serviceConnectorFactory);

            // Relative path of the EnvironmentController service base; it is appended to the
            // scheme and authority taken from the application URL.
            var serviceUrl = Url.GetUmbracoApiServiceBaseUrl<EnvironmentController>(controller => controller.BeginSession(null));

            // we might be on the "wrong" url entirely e.g. using port 80 while umbraco runs on 8080
            // so use the known url to fix the umbraco location
            var idx = _runtimeState.ApplicationUrl.AbsoluteUri.LastIndexOf(_runtimeState.ApplicationUrl.AbsolutePath, StringComparison.Ordinal);
            var sourceUri = new Uri(_runtimeState.ApplicationUrl.AbsoluteUri.Substring(0, idx) + serviceUrl);

            // The target is resolved from the URL the user picked; its Uri appears in the start
            // log entry.
            var targetEnvironment = _environmentInfoExtractor.ResolveEnvironmentInfo(model.TargetUrl);
            var ignoreEntityTypes = DeploySettings.ExcludedEntityTypes;

            LogStart($"starting deployment from {sourceUri} to {targetEnvironment.Uri}");

            // perform the deployment using a work item
            SourceDeployWorkItem work;
            // Only the concrete WorkItemFactory receives the full UdiWithOptions list with
            // cultures and release dates; any other implementation is given just the UDIs through
            // the interface method, without per-item options.
            if (_workItemFactory is WorkItemFactory wif)
            {
                work = wif.CreateSourceDeploy(
                        _currentEnvironment, sourceUri, targetEnvironment, itemsToDeploy, DeployConstants.DeployValidEntityTypes.EntityTypes(),
                        DeployConstants.DeployIgnoreEntityTypes, ignoreEntityTypes);
            }
            else
            {
                work = _workItemFactory.CreateSourceDeploy(
                        _currentEnvironment, sourceUri, targetEnvironment, itemsToDeploy.Select(x => x.Udi), DeployConstants.DeployValidEntityTypes.EntityTypes(),
                        DeployConstants.DeployIgnoreEntityTypes, ignoreEntityTypes);
            }

            work.EnableLogging = model.EnableLogging;

            SetWorkItemOwnerDetails(work);

            // Schema files go out only when all three hold: the user asked for them, the target is
            // not local and the user is a developer.
            work.ShouldDeploySchemaFiles = model.DeploySchemaFiles && !model.IsLocal && model.IsDeveloper;
            // Begin starts the work in the background with the configured timeout and hands back a
            // task handle; this action does not wait for the deployment.
            var workTask = _currentEnvironment.Worker.Begin(work, DeploySettings.SourceDeployTimeout);

            var currentUserId = CurrentUserId;
            // The continuation runs once the work terminates and clears the queue only on
            // Completed, so a failed or timed-out deployment leaves the queue intact for another
            // attempt; nothing awaits this continuation.
            workTask.TerminatedAwaitable.ContinueWith(t =>
            {
                if (work.Status == WorkStatus.Completed)
                {
                    _transferQueue.Clear(currentUserId);
                }
            }).ConfigureAwait(false);

            // The client polls GetStatus with this sessionId to follow progress.
            return Request.CreateResponse(HttpStatusCode.OK, new { sessionId = work.Id }, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// Starts a deploy process for the items passed in the model
        /// </summary>
        /// <returns>
        /// http status code 200 if the sessionId returned in the body is valid, else the initialisation failed
        /// </returns>
        [EnsureUserPermissionForDeploy('T')]
        [HttpPost]
        public HttpResponseMessage InstantDeploy(InstantDeployModel model)
        {
            // Items come straight from the posted model: the user's queue is neither read nor
            // cleared by this action.
            ValidateModel();

            // get the list of items to queue
            // check security on every selected item, skip those who aren't allowed to go down
            var itemsToDeploy = GetItemsToDeploy(model.Items, _serviceConnectorFactory);

            var serviceUrl = Url.GetUmbracoApiServiceBaseUrl<EnvironmentController>(controller => controller.BeginSession(null));
            // The service path is resolved against the application URL.
            var sourceUri = new Uri(_runtimeState.ApplicationUrl, serviceUrl);
            var targetEnvironment = _environmentInfoExtractor.ResolveEnvironmentInfo(model.TargetUrl);
            var ignoreEntityTypes = DeploySettings.ExcludedEntityTypes;

            LogStart($"starting deployment from {sourceUri} to {targetEnvironment.Uri}");

            // perform the deployment using a work item
            SourceDeployWorkItem work;
            // Same branching as Deploy: only the concrete factory keeps per-item culture and
            // release date options.
            if (_workItemFactory is WorkItemFactory wif)
            {
                work = wif.CreateSourceDeploy(
                        _currentEnvironment, sourceUri, targetEnvironment, itemsToDeploy, DeployConstants.DeployValidEntityTypes.EntityTypes(),
                        DeployConstants.DeployIgnoreEntityTypes, ignoreEntityTypes);
            }
            else
            {
                work = _workItemFactory.CreateSourceDeploy(
                        _currentEnvironment, sourceUri, targetEnvironment, itemsToDeploy.Select(x => x.Udi), DeployConstants.DeployValidEntityTypes.EntityTypes(),
                        DeployConstants.DeployIgnoreEntityTypes, ignoreEntityTypes);
            }

            work.EnableLogging = model.EnableLogging;

            SetWorkItemOwnerDetails(work);

            // The returned task handle is not kept, because nothing has to be cleared when this
            // work ends.
            _currentEnvironment.Worker.Begin(work, DeploySettings.SourceDeployTimeout);

            return Request.CreateResponse(HttpStatusCode.OK, new { sessionId = work.Id }, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// Each queued range is exploded by the connector for its entity type into concrete UDIs,
        /// e.g. a this-and-descendants range on a page with two children yields three UDIs, which
        /// are then merged into the running list.
        /// </summary>
        private static List<UdiWithOptions> GetItemsToDeploy(IEnumerable<QueueItem> currentUserQueue, IServiceConnectorFactory serviceConnectorFactory)
        {
            var itemsToDeploy = new List<UdiWithOptions>();
            foreach (var queueItem in currentUserQueue)
            {
                var connector = serviceConnectorFactory.GetConnector(queueItem.UdiRange.EntityType);

                var udis = new List<Udi>();
                // Explode fills the list passed in rather than returning one.
                connector.Explode(queueItem.UdiRange, udis);

                var selectedCulture = queueItem.Culture;
                MergeUdisWithOptions(itemsToDeploy, udis, selectedCulture, queueItem.ReleaseDate);
            }

            return itemsToDeploy;
        }

        /// <summary>
        /// Builds a range for each posted item first: "this" for the item alone,
        /// "this-and-descendants" when descendants are included, then explodes and merges it the
        /// same way as queued items.
        /// </summary>
        private static List<UdiWithOptions> GetItemsToDeploy(IEnumerable<DeployItem> deployItems, IServiceConnectorFactory serviceConnectorFactory)
        {
            var itemsToDeploy = new List<UdiWithOptions>();
            foreach (var deployItem in deployItems)
            {
                var connector = serviceConnectorFactory.GetConnector(deployItem.Udi.EntityType);
                var range = connector.GetRange(deployItem.Udi, deployItem.IncludeDescendants ? "this-and-descendants" : "this");
                var udis = new List<Udi>();
                connector.Explode(range, udis);
                MergeUdisWithOptions(itemsToDeploy, udis, deployItem.Culture, deployItem.ReleaseDate);
            }

            return itemsToDeploy;
        }

        /// <summary>
        /// Keeps one entry per UDI. The culture "*" is stored as empty, meaning all cultures. The
        /// first sighting of a UDI adds an entry with its culture and release date; later sightings
        /// only add their culture to that entry, and an all-cultures repeat adds nothing. Example:
        /// A with en-US then A with da-DK gives one entry holding both cultures.
        /// </summary>
        private static void MergeUdisWithOptions(List<UdiWithOptions> itemsToDeploy, List<Udi> udis, string culture, DateTime? releaseDate)
        {
            foreach (var udi in udis)
            {
                var selectedCulture = culture == "*" ? string.Empty : culture;
                // Uniqueness is kept by this merge, so SingleOrDefault never finds two matches;
                // the lookup is linear per UDI.
                var itemToDeploy = itemsToDeploy.SingleOrDefault(x => x.Udi == udi);
                if (itemToDeploy == null)
                {
                    itemsToDeploy.Add(new UdiWithOptions(udi, selectedCulture, SpecifiyLocalDateTimeKind(releaseDate)));
                }
                else if (string.IsNullOrEmpty(selectedCulture) == false)
                {
                    // Each added culture carries the release date of the item that brought it in.
                    itemToDeploy.Options.AddCulture(selectedCulture, SpecifiyLocalDateTimeKind(releaseDate));
                }
            }
        }

        /// <summary>
        /// Marks the value as local time without changing its ticks; only the Kind flag moves to
        /// Local. Null stays null.
        /// </summary>
        private static DateTime? SpecifiyLocalDateTimeKind(DateTime? releaseDate)
        {
            if (releaseDate == null)
            {
                return null;
            }

            return DateTime.SpecifyKind((DateTime)releaseDate, DateTimeKind.Local);
        }

        /// <summary>
        /// Restores the Umbraco CMS
        /// </summary>
        [EnsureUserPermissionForDeploy('Q')]
        [HttpPost]
        public HttpResponseMessage Restore(RestoreModel model)
        {
            // A full workspace restore: the select list is the fixed set of restore entity types.
            ValidateModel();

            GetRestoreSourceEnvironmentDetails(model, out var sourceEnvironment, out var sourceUrl);

            LogStart($"starting workspace restore from {sourceUrl}");

            // The restore work item and its start are shared with TreeRestore through this helper.
            return CreateAndBeginTargetRestoreWorkItem(model, sourceEnvironment, DeployConstants.RestoreSelectEntityTypes);
        }

        [EnsureUserPermissionForDeploy('Ψ')]
        [HttpPost]
        public HttpResponseMessage TreeRestore(TreeRestoreModel model)
        {
            ValidateModel();

            GetRestoreSourceEnvironmentDetails(model, out var sourceEnvironment, out var sourceUrl);
            LogStart($"starting tree restore from {sourceUrl} for tree {model.TreeAlias}");

            // Only registered types bound to this tree alias that support restore are selected;
            // when none match, an empty list is still passed to the work item.
            var entityTypes = GetRegisteredEntityTypesMatchingTree(model.TreeAlias);
            Logger.Info<UiControllerBase>("Entity types registered for restore matching tree alias {treeAlias}: {entityTypes}", model.TreeAlias, string.Join(",", entityTypes));

            return CreateAndBeginTargetRestoreWorkItem(model, sourceEnvironment, entityTypes);
        }

        [EnsureUserPermissionForDeploy('Ø')]
        [HttpPost]
        public HttpResponseMessage PartialRestore(PartialRestoreModel model)
        {
            ValidateModel();

            GetRestoreSourceEnvironmentDetails(model, out var sourceEnvironment, out var sourceUrl);

            LogStart($"starting partial restore from {sourceUrl}");

            // If we're restoring via the Content section tree, we need to convert the node id to a UDI
            // otherwise DT doesn't know what to do.
            foreach (var node in model.RestoreNodes)
            {
                // Nodes that already carry a UDI are kept as they are. For the rest the Id is
                // tried against each form in turn and the first match wins: a UDI string, an
                // integer id of an Umbraco entity registered for the tree, an id a registered
                // plugin entity can parse, then a member type alias in the member tree.
                if (string.IsNullOrEmpty(node.Udi) && !string.IsNullOrEmpty(node.Id))
                {
                    if (Udi.TryParse(node.Id, out var udi))
                    {
                        // If the node id is already a UDI, we can just use it as is
                        node.Udi = udi.ToString();
                    }
                    else if (int.TryParse(node.Id, out var nodeId) && TryGetUmbracoObjectType(node, out var umbracoObjectType))
                    {
                        // If the tree is a known entity type, we can convert that to a UDI
                        var attempt = _entityService.GetKey(nodeId, umbracoObjectType);
                        // One unresolvable id aborts the whole request before any work item is
                        // created.
                        if (!attempt.Success)
                            throw new InvalidOperationException($"Could not get key for node: {nodeId}.");
                        // Converts the object type back to its UDI entity type and pairs it with
                        // the key found for the integer id.
                        node.Udi = Udi.Create(Constants.UdiEntityType.FromUmbracoObjectType(umbracoObjectType), attempt.Result).ToString();
                    }
                    else if (TryParseRegisteredEntity(node, out var entityType, out var entityId))
                    {
                        // If the user is in a tree of an entity type that is registered to Deploy
                        node.Udi = Udi.Create(entityType, entityId).ToString();
                    }
                    else if (TryParseMemberPartialRestore(node, out var memberTypeAlias))
                    {
                        // In the member tree the node id is taken as a member type alias.
                        var memberType = _memberTypeService.Get(memberTypeAlias);

                        if (memberType == null)
                        {
                            throw new InvalidOperationException("A partial restore for members of a member type has been parsed, but the member type for alias '" + memberTypeAlias + "' cannot be found.");
                        }

                        node.Udi = Udi.Create(Constants.UdiEntityType.MemberType, memberType.Key).ToString();
                        // The restore then targets every member of that member type rather than
                        // the type alone.
                        node.Selector = "entities-of-type";
                    }
                    else
                    {
                        throw new InvalidOperationException("Could not parse node id as integer, nor an id of a plugin-registered entity.");
                    }
                }
            }

            // Each node becomes a UdiRange from its UDI and selector, built through the
            // compatibility helper.
            var selectors = model.RestoreNodes.Select(node => UmbracoCmsCompatibility.CreateUdiRange(Udi.Parse(node.Udi), node.GetSelector())).ToArray();

            var workItem = _workItemFactory.CreateTargetPartialRestore(
                _currentEnvironment, sourceEnvironment, selectors, DeployConstants.RestoreSelectEntityTypes,
                DeployConstants.RestoreDeployEntityTypes, DeployConstants.RestoreIgnoreEntityTypes, DeploySettings.ExcludedEntityTypes);

            workItem.EnableLogging = model.EnableLogging;

            SetWorkItemOwnerDetails(workItem);

            // Partial restores use the same timeout setting as deployments.
            _currentEnvironment.Worker.Begin(workItem, DeploySettings.SourceDeployTimeout);

            return Request.CreateResponse(HttpStatusCode.OK, new { sessionId = workItem.Id }, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// Resolves the source environment from the posted URL and points it at the service
        /// endpoint. SourceUrl and the service path are joined as plain strings with no slash
        /// handling, and the Uri constructor throws UriFormatException when the result is not
        /// absolute.
        /// </summary>
        private void GetRestoreSourceEnvironmentDetails(RestoreModel model, out IEnvironmentInfo sourceEnvironment, out Uri sourceUrl)
        {
            var serviceUrl = Url.GetUmbracoApiServiceBaseUrl<EnvironmentController>(controller => controller.BeginSession(null));

            sourceEnvironment = _environmentInfoExtractor.ResolveEnvironmentInfo(model.SourceUrl);

            if (sourceEnvironment == null)
            {
                throw new NullReferenceException("Source environment is null");
            }

            sourceUrl = new Uri(model.SourceUrl + serviceUrl, UriKind.Absolute);
            // Changes the resolved environment info in place, so the work item talks to the
            // service endpoint rather than the bare site URL.
            sourceEnvironment.SetUri(sourceUrl);
        }

        /// <summary>
        /// Both full and tree restores deploy and ignore the same fixed type lists; only the select
        /// list differs.
        /// </summary>
        private HttpResponseMessage CreateAndBeginTargetRestoreWorkItem(RestoreModel model, IEnvironmentInfo sourceEnvironment, IList<string> selectEntityTypes)
        {
            var work = _workItemFactory.CreateTargetRestore(_currentEnvironment, sourceEnvironment, selectEntityTypes,
                DeployConstants.RestoreDeployEntityTypes, DeployConstants.RestoreIgnoreEntityTypes, DeploySettings.ExcludedEntityTypes);

            work.EnableLogging = model.EnableLogging;

            SetWorkItemOwnerDetails(work);

            _currentEnvironment.Worker.Begin(work, DeploySettings.SourceDeployTimeout);

            return Request.CreateResponse(HttpStatusCode.OK, new { sessionId = work.Id }, Configuration.Formatters.JsonFormatter);
        }

        private void SetWorkItemOwnerDetails(WorkItemBase work)
        {
            // With no current user both owner fields are set to "Unknown" rather than left null.
            work.OwnerName = Security?.CurrentUser?.Name ?? "Unknown";
            work.OwnerEmail = Security?.CurrentUser?.Email ?? "Unknown";
        }

        /// <summary>
        /// Succeeds only when one registered type matches the node's tree and id and is flagged as
        /// an Umbraco entity; its UDI entity type is then mapped to an object type. On failure the
        /// out value is 0.
        /// </summary>
        private bool TryGetUmbracoObjectType(PartialRestoreModel.PartialRestoreNodeModel node, out UmbracoObjectTypes umbracoObjectType)
        {
            umbracoObjectType = 0;

            var registeredEntityType = GetRegisteredEntityTypeMatchingTree(node, true);

            if (registeredEntityType != null)
            {
                umbracoObjectType = Constants.UdiEntityType.ToUmbracoObjectType(registeredEntityType.EntityType);
                return true;
            }

            return false;
        }

        private bool TryParseRegisteredEntity(PartialRestoreModel.PartialRestoreNodeModel node, out string entityType, out Guid entityId)
        {
            // Passing true for the last flag keeps only types that carry an id parser delegate, so
            // the call that follows has a parser to invoke.
            var registeredEntityType = GetRegisteredEntityTypeMatchingTree(node, false, true);

            // Still fails when the parser rejects the id; the out values are then an empty entity
            // type and Guid.Empty.
            if (registeredEntityType != null && registeredEntityType.TryParseEntityIdFromNodeId(node.Id, out entityId))
            {
                entityType = registeredEntityType.EntityType;
                return true;
            }

            entityType = string.Empty;
            entityId = Guid.Empty;
            return false;
        }
        private bool TryParseMemberPartialRestore(PartialRestoreModel.PartialRestoreNodeModel node, out string memberTypeAlias)
        {
            // Exact, case-sensitive comparison with the member tree alias.
            if (node.TreeAlias == "member")
            {
                memberTypeAlias = node.Id;
                return true;
            }

            memberTypeAlias = string.Empty;
            return false;
        }

        private static IList<string> GetRegisteredEntityTypesMatchingTree(string treeAlias)
        {
            // Matches on tree alias and restore support only, unlike the per-node lookup, which
            // also checks the node id.
            return DeployConstants.DeployValidEntityTypes.Where(x => x.TreeAlias == treeAlias && x.Options.SupportsRestore)
                .Select(x => x.EntityType).ToList();
        }

        /// <summary>
        /// Each flag adds a filter only when true. No match gives null; more than one matching
        /// registered type makes SingleOrDefault throw InvalidOperationException.
        /// </summary>
        private static DeployRegisteredEntityTypeDetail GetRegisteredEntityTypeMatchingTree(PartialRestoreModel.PartialRestoreNodeModel node, bool ensureIsUmbracoEntity = false, bool ensureCanParseEntityIdFromNodeId = false)
        {
            return DeployConstants.DeployValidEntityTypes.SingleOrDefault(
                x => x.TreeAlias == node.TreeAlias &&
                    x.MatchesNodeId(node.Id) &&
                    (!ensureIsUmbracoEntity || x.IsUmbracoEntity) &&
                    (!ensureCanParseEntityIdFromNodeId || x.TryParseEntityIdFromNodeId != null));
        }

        [HttpPost]
        public async Task<HttpResponseMessage> GetStatus(SessionActionModel model)
        {
            // The license is not checked here, so progress can still be polled while running work
            // finishes.
            ValidateModel(false);

            var sessionId = model.SessionId;

            // Asks the worker for progress of this session with a 12-second timespan.
            var progress = await _currentEnvironment.Worker.GetProgressAsync(sessionId, TimeSpan.FromSeconds(12));
            // A null progress, e.g. for an unknown session id, is reported as status Unknown,
            // empty comment and log, and 0 percent rather than an error.
            var status = progress?.Status ?? WorkStatus.Unknown;
            var comment = progress?.Comment ?? String.Empty;
            var percent = progress?.Percent ?? 0;
            var log = progress?.Log ?? string.Empty;
            return Request.CreateResponse(HttpStatusCode.OK, new
            {
                sessionId,
                status,
                comment,
                percent,
                log
            }, Configuration.Formatters.JsonFormatter);
        }

        [HttpPost]
        public HttpResponseMessage GetEntityTypeForTreeMenu(TreeMenuModel model)
        {
            ValidateModel(false);

            // The entity type is resolved from the tree alias together with the route path; no
            // match throws rather than returning null.
            var detail = _transferEntityService.GetRegisteredEntityTypeDetailForTreeMenu(model.TreeAlias, model.RoutePath);
            if (detail != null)
            {
                return Request.CreateResponse(HttpStatusCode.OK, new { entityType = detail.EntityType }, Configuration.Formatters.JsonFormatter);
            }

            throw new InvalidOperationException("Could not resolve entity type for tree: '" + model.TreeAlias + "' and route path: '" + model.RoutePath + "'");
        }

        [HttpPost]
        public HttpResponseMessage IsRegisteredEntityWithPermissionToTransfer(TreeMenuModel model)
        {
            ValidateModel(false);

            var detail = _transferEntityService.GetRegisteredEntityTypeDetailForTreeMenu(model.TreeAlias, model.RoutePath);
            // Both flags default to false when no registered type matches, so this action never
            // fails for unregistered trees.
            return Request.CreateResponse(HttpStatusCode.OK, new
            {
                openDialog = detail?.Options.SupportsQueueForTransfer ?? false,
                promptForInclusionOfDescendents = detail?.Options.SupportsQueueForTransferOfDescendents ?? false
            }, Configuration.Formatters.JsonFormatter);
        }

        [HttpPost]
        public HttpResponseMessage GetRegisteredEntityRemoteTreeDetail(TreeMenuModel model)
        {
            ValidateModel(false);

            // Lookup the restore details for the targeted entity
            var restoreDetail = _transferEntityService.GetRegisteredEntityTypeDetailForTreeMenu(model.TreeAlias, model.RoutePath);

            // The restore menu opens only when partial restore is supported and the remote tree
            // can fetch nodes; the name and alias below are null when no remote tree is
            // configured.
            var openRestoreMenu = restoreDetail?.Options.SupportsPartialRestore == true && restoreDetail.RemoteTree?.TreeNodeGetter != null;

            return Request.CreateResponse(HttpStatusCode.OK, new
            {
                openRestoreMenu = openRestoreMenu,
                restoreNodeName = restoreDetail?.RemoteTree?.NodeName,
                restoreTreeAlias = restoreDetail?.RemoteTree?.TreeAlias
            }, Configuration.Formatters.JsonFormatter);
        }

        [HttpPost]
        public HttpResponseMessage GetEntityTypeToNameMap()
        {
            // No model state or license check is done for this lookup.
            var map = _transferEntityService.GetEntityTypeToNameMap();

            return Request.CreateResponse(HttpStatusCode.OK, new { map = map }, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// Adds selected nodes to the user's queue
        /// </summary>
        /// <remarks>
        ///     Validate user permissions for each item being added and remove those who don't have access.
        /// </remarks>
        [EnsureUserPermissionForDeploy('T')]
        [HttpPost]
        public List<DeployItem> AddToQueue(AddToQueueModel model)
        {
            ValidateModel(false);

            var connector = _serviceConnectorFactory.GetConnector(model.EntityType);
            // The connector turns the entity type and id into a range, "this-and-descendants" when
            // descendants are requested.
            var range = connector.GetRange(model.EntityType, model.Id, model.IncludeDescendants ? "this-and-descendants" : "this");

            var queued = _transferQueue.Add(CurrentUserId, new QueueItem(range, model.Culture, model.ReleaseDate));

            // Null means the item was queued; otherwise the rejected item is returned in a
            // one-element list so the client can show what was not added.
            return queued
                ? null // success
                : new List<DeployItem> { new DeployItem { Name = range.Name, Udi = range.Udi, IncludeDescendants = range.Selector == "this-and-descendants", Culture = model.Culture, ReleaseDate = model.ReleaseDate } }; // failure
        }

        /// <summary>
        /// Returns information about the license currently used by Deploy.
        /// </summary>
        [HttpGet]
        public IHttpActionResult GetLicenseStatus()
        {
            // An invalid license answers 400 with the license status in the message; a valid one
            // answers 200 with no body.
            if (_licensing.IsValid() == false)
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"License is invalid with status {_licensing.Status}"));

            return Ok();
        }

        /// <summary>
        /// Returns a list of items queued for the user
        /// </summary>
        [HttpGet]
        public IEnumerable<DeployItem> GetQueue()
        {
            // Projection and ordering are deferred until the result is enumerated; entries sort by
            // name, then by culture.
            return _transferQueue.Get(CurrentUserId)
                .Select(x => new DeployItem { Name = x.UdiRange.Name, Udi = x.UdiRange.Udi, IncludeDescendants = x.UdiRange.Selector == "this-and-descendants", Culture = x.Culture, ReleaseDate = x.ReleaseDate })
                .OrderBy(x => x.Name)
                .ThenBy(x => x.Culture);
        }

        /// <summary>
        /// Returns the preview message level a user is allowed to request deployment for
        /// </summary>
        [HttpGet]
        public async Task<HttpResponseMessage> GetCurrentUserFeedbackLevel()
        {
            // Users without a name share the "unknown" key.
            var username = GetUsername();
            var cacheKey = DeployUserMessageLevelPrefix + username;

            // A formatter of its own: the controller's shared one keeps writing enums as numbers.
            var jsonFormatter = new JsonMediaTypeFormatter();
            jsonFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());
            // Undefined doubles as "not cached", so a cached Undefined is resolved again on every call.
            var feedbackLevel = AppCaches.RuntimeCache.GetCacheItem(cacheKey, () => FeedbackMessageLevel.Undefined);
            if (feedbackLevel != FeedbackMessageLevel.Undefined)
            {
                return Request.CreateResponse(HttpStatusCode.OK, new { level = feedbackLevel }, jsonFormatter);
            }

            // A cache miss resolves the level through the permission service and stores it for
            // later calls.
            feedbackLevel = await ResolveAndCacheFeedbackLevel(username, cacheKey);

            return Request.CreateResponse(HttpStatusCode.OK, new { level = feedbackLevel }, jsonFormatter);
        }

        private async Task<FeedbackMessageLevel> ResolveAndCacheFeedbackLevel(string username, string cacheKey)
        {
            var feedbackLevel = FeedbackMessageLevel.Undefined;
            // The host of the incoming request is passed with the username to the permission
            // lookup.
            var hostName = Request.RequestUri.Host;
            // An unknown user or an empty host is never looked up and is cached as Undefined.
            if (username != "unknown" && hostName != string.Empty)
            {
                feedbackLevel = await _userPermissionService.GetFeedbackMessageLevel(username, hostName);
            }

            // Cached without an expiry argument.
            AppCaches.RuntimeCache.InsertCacheItem(cacheKey, () => feedbackLevel);

            return feedbackLevel;
        }

        private string GetUsername()
        {
            var user = Security.CurrentUser;

            // The "unknown" fallback must stay equal to the literal that
            // ResolveAndCacheFeedbackLevel compares against, or unknown users would be looked up.
            return user?.Username ?? "unknown";
        }

        /// <summary>
        /// Clears the current queue
        /// </summary>
        [HttpPost]
        public void ClearQueue()
        {
            // Runs without model or license validation and empties the queue whatever it holds.
            _transferQueue.Clear(CurrentUserId);
        }

        /// <summary>
        /// Removes an entity from the user's queue
        /// </summary>
        [HttpPost]
        public void RemoveFromQueue(RemoveFromQueueModel model)
        {
            // Removal is keyed by UDI and culture, so the same UDI queued for another culture
            // stays in the queue.
            if (Udi.TryParse(model.Udi, out var udi) == false)
                throw new ArgumentException("Invalid model udi.");
            _transferQueue.Remove(CurrentUserId, udi, model.Culture);
        }

        [HttpPost]
        public DeployItem GetUdiRange(GetUdiRangeModel model)
        {
            // Computes the range exactly as AddToQueue does but queues nothing; the result has the
            // same shape AddToQueue returns for a rejected item.
            ValidateModel(false);

            var connector = _serviceConnectorFactory.GetConnector(model.EntityType);
            var range = connector.GetRange(model.EntityType, model.Id, model.IncludeDescendants ? "this-and-descendants" : "this");

            return new DeployItem {Name = range.Name, Culture = model.Culture, Udi = range.Udi, IncludeDescendants = range.Selector == "this-and-descendants", ReleaseDate = model.ReleaseDate};
        }

        [HttpPost]
        public async Task<ContentComparisonModel> GetContentComparison(GetComparisonModel model)
        {
            ValidateModel();

            // Only GUID-based UDIs are accepted, since the summaries are fetched by the GUID.
            if (GuidUdi.TryParse(model.Udi, out var contentItemUdi) == false)
                throw new ArgumentException($"The UDI provided ({model.Udi}) for retrieving the content item is invalid.");

            // Get the local comparer content for the given UDI
            var localContentSummary = await _currentEnvironment.GetContentSummaryModel(contentItemUdi.Guid, model.Culture, CancellationToken.None);
            if (localContentSummary == null)
                throw new ArgumentException($"The content relating to the UDI provided ({model.Udi}) cannot be found.");

            // Resolve the remote workspace callback details passed in with the request
            // so we can call back to it and request content for the same UDI
            var serviceUrl = Url.GetUmbracoApiServiceBaseUrl<EnvironmentController>(controller => controller.BeginSession(null));

            // The remote workspace is resolved and pointed at its service endpoint the same way
            // restore sources are.
            var remoteEnvironmentInfo = _environmentInfoExtractor.ResolveEnvironmentInfo(model.WorkspaceUrl);
            var remoteUrl = new Uri(model.WorkspaceUrl + serviceUrl, UriKind.Absolute);
            remoteEnvironmentInfo.SetUri(remoteUrl);

            // A remote environment is built on the fly for this one call.
            var remoteEnvironment = new RemoteUmbracoEnvironment(remoteEnvironmentInfo);

            // The remote summary is returned as received, next to the local one.
            var remoteContentSummary = await remoteEnvironment.GetContentSummaryModel(contentItemUdi.Guid, model.Culture, CancellationToken.None);

            return new ContentComparisonModel
            {
                Local = localContentSummary,
                Remote = remoteContentSummary
            };
        }

        private void LogStart(string message)
        {
            // Without a current user the entry reads "unknown" with user id -1.
            var username = Security?.CurrentUser?.Username ?? "unknown";
            var id = Security?.CurrentUser?.Id ?? -1;
            Logger.Info<UiControllerBase>("User {user} ({userId}) {message}", username, id, message);
        }
    }
}
