/*
 * Builds deploy signatures for every registered entity type and stores them. For each type it
 * loads the installed entities, turns each one into an artifact through that type's connector, and
 * passes the artifacts to the signature service. Documents, media and members are read in pages of
 * 500 through a shared delegate shape. All other types are loaded in one call. Member groups are
 * gated by ExportMemberGroups, and members by the members deployment setting. Each batch is
 * written both to the work item's log and to the logger, and ExecuteAsync finishes its work before
 * returning an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Services;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Transfer;

namespace Umbraco.Deploy.Work.WorkItems
{
    public class SetSignaturesWorkItem : LoggingWorkItemBase
    {
        /// <summary>
        /// Receives one call per batch or page; it is the only place the built artifacts are sent.
        /// </summary>
        private readonly ISignatureService _signatureRefresher;
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly IDeploySettings _deploySettings;
        private readonly ServiceContext _serviceContext;
        private readonly ILogger _logger;
        /// <summary>
        /// Page size for documents, media and members. It is also the divisor for the page count:
        /// 1201 records give 3 pages of 500, 500 and 201.
        /// </summary>
        private const int PageSizeForEntityRetrieval = 500;

        public SetSignaturesWorkItem(ISignatureService signatureRefresher, IServiceConnectorFactory serviceConnectorFactory, IDeploySettings deploySettings, ServiceContext serviceContext, ILogger logger)
            : base(logger)
        {
            _signatureRefresher = signatureRefresher;
            _serviceConnectorFactory = serviceConnectorFactory;
            _deploySettings = deploySettings;
            _serviceContext = serviceContext;
            _logger = logger;
        }

        // <remarks>
        //  not "really" async as we're not doing I/O - keep CPU bound work off async paths
        // </remarks>
        public override System.Threading.Tasks.Task ExecuteAsync(IWorkContext context, CancellationToken token)
        {
            context.Executing();
            Initialize(context, token);

            AppendLogLine("SETTING SIGNATURES AND DEPENDENCIES IN DATABASE.");
            _logger.Info<SetSignaturesWorkItem>("Setting signatures and dependencies in database.");

            // A single cache is created per run and passed to every CreateSignature call, across
            // all entity types and pages.
            var contextCache = new WorkContextCache(context);

            // GetRegisteredEntityTypes returns a union, so a type listed in both constant lists is
            // processed once.
            foreach (var entityType in GetRegisteredEntityTypes())
            {
                IList<object> entities;
                switch (entityType)
                {
                    // These entity types are paged, so we need to handle them differently
                    case DeployConstants.EntityTypes.Document:
                    case DeployConstants.EntityTypes.Media:
                    case DeployConstants.EntityTypes.Member:
                        // Continue bypasses the Count check below, because the paged path logs and
                        // stores each page itself.
                        SetPagedSignatures(entityType, contextCache);
                        continue;

                    case DeployConstants.EntityTypes.DataType:
                        entities = _serviceContext.DataTypeService.GetAll().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.DataTypeContainer:
                        entities = _serviceContext.DataTypeService.GetContainers().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.DocumentType:
                        entities = _serviceContext.ContentTypeService.GetAll().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.DocumentTypeContainer:
                        entities = _serviceContext.ContentTypeService.GetContainers().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.MediaType:
                        entities = _serviceContext.MediaTypeService.GetAll().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.MediaTypeContainer:
                        entities = _serviceContext.MediaTypeService.GetContainers().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.MemberType:
                        entities = _serviceContext.MemberTypeService.GetAll().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.MemberGroup:
                        // With ExportMemberGroups off, no signatures are written for member groups
                        // at all.
                        if (!_deploySettings.ExportMemberGroups)
                        {
                            continue;
                        }

                        entities = _serviceContext.MemberGroupService.GetAll().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.Macro:
                        entities = _serviceContext.MacroService.GetAll().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.DictionaryItem:
                        entities = _serviceContext.LocalizationService.GetDictionaryItemDescendants(null).ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.Template:
                        entities = _serviceContext.FileService.GetTemplates().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.Language:
                        entities = _serviceContext.LocalizationService.GetAllLanguages().ToList<object>();
                        break;

                    case DeployConstants.EntityTypes.RelationType:
                        entities = _serviceContext.RelationService.GetAllRelationTypes().ToList<object>();
                        break;

                    default:
                        // Types without a dedicated case are looked up in the disk entity list
                        // first. SingleOrDefault throws if two entries share the same type.
                        var diskEntityType = DeployConstants.DiskEntityTypes.SingleOrDefault(x => x.EntityType == entityType);
                        if (diskEntityType != null && diskEntityType.InstalledEntitiesGetter != null)
                        {
                            // Only the Entity of each installed item is kept, and null entities
                            // are dropped.
                            entities = diskEntityType.InstalledEntitiesGetter()
                                .Select(x => x.Entity)
                                .WhereNotNull()
                                .ToList();
                        }
                        else
                        {
                            // Falls back to the deploy-valid list; a type with no getter in either
                            // list is skipped without any log line.
                            var deployEntityType = DeployConstants.DeployValidEntityTypes.SingleOrDefault(x => x.EntityType == entityType);
                            if (deployEntityType == null || deployEntityType.EntitiesGetter == null)
                            {
                                continue;
                            }

                            entities = deployEntityType.EntitiesGetter().WhereNotNull().ToList();
                        }

                        break;
                }

                // An empty list produces no log line and no call to the signature service.
                if (entities.Count > 0)
                {
                    SetSignatures(entities, entityType, contextCache);
                }
            }

            AppendLogLine();
            AppendLogLine("DONE.");

            return Async.CompletedTask;
        }

        private static IEnumerable<string> GetRegisteredEntityTypes()
        {
            // Union removes duplicate type names, so a type listed in both lists still appears
            // once.
            return DeployConstants.DiskEntityTypes.Select(x => x.EntityType)
                .Union(DeployConstants.DeployValidEntityTypes.Select(x => x.EntityType));
        }

        /// <summary>
        /// Chooses the page getter for each paged type; any other type reaching here does nothing.
        /// </summary>
        private void SetPagedSignatures(string entityType, IContextCache contextCache)
        {
            switch (entityType)
            {
                case DeployConstants.EntityTypes.Document:
                    SetPagedSignatures(GetPagedContent, entityType, contextCache);
                    return;
                case DeployConstants.EntityTypes.Media:
                    SetPagedSignatures(GetPagedMedia, entityType, contextCache);
                    return;
                case DeployConstants.EntityTypes.Member:
                    // Members are paged only when some members deployment operation is allowed;
                    // with None, nothing is written for them.
                    if (_deploySettings.AllowMembersDeploymentOperations != MembersDeploymentOperations.None)
                    {
                        SetPagedSignatures(GetPagedMembers, entityType, contextCache);
                    }

                    break;
            }
        }

        /// <summary>
        /// Reads pages until the running count reaches the reported total. totalRecords is
        /// refreshed on each call. Example with 1201 records: pages 0, 1 and 2 return 500, 500 and
        /// 201 items, itemsSet becomes 500, 1000 and 1201, and the loop ends after the third page.
        /// </summary>
        private void SetPagedSignatures(PagedEntitiesGetterDelegate pageEntitiesGetter, string entityType, IContextCache contextCache)
        {
            long totalRecords;
            int itemsSet = 0;
            int pageIndex = 0;

            while (true)
            {
                var entities = pageEntitiesGetter(pageIndex, PageSizeForEntityRetrieval, out totalRecords);
                // Stops when the store reports no records, or when a page comes back empty. The
                // second check ends the loop even if totalRecords is still above the items already
                // read.
                if (totalRecords == 0 || entities.Count == 0)
                {
                    break;
                }

                // Dividing the record count by the page size gives the page count. Example: 1201 records / 500 =
                // 2.402, which rounds up to 3 pages.
                var numberOfPages = (int)Math.Ceiling(totalRecords / (decimal)PageSizeForEntityRetrieval); // use decimal so Math.Ceiling works
                // The page number is one-based for the log, so page index 0 is reported as "Page 1
                // of 3".
                SetSignatures(entities, entityType, contextCache, pageIndex + 1, numberOfPages, totalRecords);

                pageIndex++;
                itemsSet += entities.Count;

                if (itemsSet >= totalRecords)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Shared shape of the three getters below, so one loop can page documents, media and
        /// members alike.
        /// </summary>
        private delegate IList<object> PagedEntitiesGetterDelegate(int pageIndex, int pageSize, out long totalRecords);

        /// <summary>
        /// Pages the descendants of the root, which covers the whole content tree.
        /// </summary>
        private IList<object> GetPagedContent(int pageIndex, int pageSize, out long totalRecords)
            => _serviceContext.ContentService.GetPagedDescendants(Constants.System.Root, pageIndex, pageSize, out totalRecords).Cast<object>().ToList();

        /// <summary>
        /// Same as GetPagedContent, but for the media tree.
        /// </summary>
        private IList<object> GetPagedMedia(int pageIndex, int pageSize, out long totalRecords)
            => _serviceContext.MediaService.GetPagedDescendants(Constants.System.Root, pageIndex, pageSize, out totalRecords).Cast<object>().ToList();

        /// <summary>
        /// Members have no tree, so the whole member list is paged directly.
        /// </summary>
        private IList<object> GetPagedMembers(int pageIndex, int pageSize, out long totalRecords)
            => _serviceContext.MemberService.GetAll(pageIndex, pageSize, out totalRecords).Cast<object>().ToList();

        /// <summary>
        /// The paging arguments stay null for non-paged types, and the log line then carries no
        /// page details.
        /// </summary>
        private void SetSignatures(IList<object> entities, string entityType, IContextCache contextCache, int? pageNumber = null, int? numberOfPages = null, long? totalRecords = null)
        {
            LogAction(entities.Count, entityType, pageNumber, numberOfPages, totalRecords);
            // Select is deferred, so CreateSignature runs for each entity only as the signature
            // service enumerates the sequence.
            _signatureRefresher.SetSignatures(entities.Select(x => CreateSignature(x, entityType, contextCache)));
        }

        private void LogAction(int entityCount, string entityType, int? pageNumber, int? numberOfPages, long? totalRecords)
        {
            var logLine = CreateLogMessage(entityCount, entityType, pageNumber, numberOfPages, totalRecords);
            AppendLogLine(logLine);
            _logger.Info<SetSignaturesWorkItem>(logLine);
        }

        private static string CreateLogMessage(int entityCount, string entityType, int? pageNumber, int? numberOfPages, long? totalRecords)
        {
            // Pluralises on the count: 1 gives "Setting 1 signature for X entities.", while 2
            // gives "2 signatures".
            var logLine = $"Setting {entityCount} signature{(entityCount == 1 ? string.Empty : "s")} for {entityType} entities.";
            if (pageNumber.HasValue && numberOfPages.HasValue)
            {
                // Added only for paged calls, for example " Page 2 of 3 (from a total of 1201
                // entities)."; a total of exactly 1 gives "entity".
                logLine += $" Page {pageNumber} of {numberOfPages} (from a total of {totalRecords} entit{(totalRecords == 1 ? "y" : "ies")}).";
            }

            return logLine;
        }

        private IArtifact CreateSignature(object entity, string entityType, IContextCache contextCache)
        {
            // The connector is looked up again for every entity, using the entity type of the
            // current batch.
            var connector = _serviceConnectorFactory.GetConnector(entityType);
            return connector.GetArtifact(entity, contextCache);
        }
    }
}
