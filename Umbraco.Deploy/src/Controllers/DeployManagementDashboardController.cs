/*
 * Serves a back-office dashboard for a deployment process that is driven by files on disk. For
 * status, it lists the marker files in a state directory and maps them to one message using a
 * fixed precedence. To trigger an operation, it writes a marker file whose name is checked against
 * a short whitelist. The schema comparison reads every artifact from the artifact directory once
 * and builds one category per entity type, comparing database checksums with file checksums
 * through service connectors. It then appends rows for files with no database entity and sorts the
 * result. The only shared state is the injected services; each request builds its own artifact
 * list and cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Web.Http;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Models;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Disk;
using Umbraco.Web.Editors;
using Umbraco.Web.WebApi.Filters;

namespace Umbraco.Deploy.Controllers
{
    /// <summary>
    /// Only back-office users with access to the Settings section can call these actions.
    /// </summary>
    [UmbracoApplicationAuthorize(Constants.Applications.Settings)]
    public class DeployManagementDashboardController : UmbracoAuthorizedJsonController
    {
        /// <summary>
        /// Gives the connector for an entity type. Both the whole-schema comparison and the
        /// single-entity comparison use it to turn a database entity into an artifact with a
        /// checksum.
        /// </summary>
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        /// <summary>
        /// Read on every request. The exclusion list and the transfer-as-content flags decide which
        /// comparison categories exist, and the configuration endpoint copies these values out.
        /// </summary>
        private readonly IDeploySettings _deploySettings;
        /// <summary>
        /// Each of these services is only read from. Each supplies the full set of entities for one
        /// or two comparison categories.
        /// </summary>
        private readonly IDataTypeService _dataTypeService;
        private readonly IContentTypeService _contentTypeService;
        private readonly IMediaTypeService _mediaTypeService;
        private readonly IMemberTypeService _memberTypeService;
        private readonly IMemberGroupService _memberGroupService;
        private readonly ILocalizationService _localizationService;
        private readonly IFileService _fileService;
        private readonly IMacroService _macroService;
        private readonly IRelationService _relationService;

        /// <summary>
        /// This parameterless constructor resolves every dependency from the global container.
        /// </summary>
        [Obsolete("Please use the constructor taking all parameters. This constructor will be removed in a future version.")]
        public DeployManagementDashboardController()
            : this(
            Current.Factory.GetInstance<IServiceConnectorFactory>(),
            Current.Factory.GetInstance<IDeploySettings>(),
            Current.Factory.GetInstance<IDataTypeService>(),
            Current.Factory.GetInstance<IContentTypeService>(),
            Current.Factory.GetInstance<IMediaTypeService>(),
            Current.Factory.GetInstance<IMemberGroupService>(),
            Current.Factory.GetInstance<IMemberTypeService>(),
            Current.Factory.GetInstance<ILocalizationService>(),
            Current.Factory.GetInstance<IFileService>(),
            Current.Factory.GetInstance<IMacroService>(),
            Current.Factory.GetInstance<IRelationService>())
        { }

        /// <summary>
        /// Each argument is stored as given, with no null check. A missing service therefore only
        /// fails when an action first uses it.
        /// </summary>
        public DeployManagementDashboardController(
            IServiceConnectorFactory serviceConnectorFactory,
            IDeploySettings deploySettings,
            IDataTypeService dataTypeService,
            IContentTypeService contentTypeService,
            IMediaTypeService mediaTypeService,
            IMemberGroupService memberGroupService,
            IMemberTypeService memberTypeService,
            ILocalizationService localizationService,
            IFileService fileService,
            IMacroService macroService,
            IRelationService relationService)
        {
            _serviceConnectorFactory = serviceConnectorFactory;
            _deploySettings = deploySettings;
            _dataTypeService = dataTypeService;
            _contentTypeService = contentTypeService;
            _mediaTypeService = mediaTypeService;
            _memberTypeService = memberTypeService;
            _memberGroupService = memberGroupService;
            _localizationService = localizationService;
            _fileService = fileService;
            _deploySettings = deploySettings;
            _macroService = macroService;
            _relationService = relationService;
        }

        /// <summary>
        /// Recomputes the status from disk on every call. Nothing is cached between requests, so
        /// the dashboard shows the marker files as they are at request time.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage GetDashboard()
        {
            // The version string is fixed in code.
            Dashboard dashboard = new Dashboard
            {
                Version = "4.8.0",
                Status = GetStatus()
            };

            // Passing the JSON formatter explicitly makes the response JSON whatever the request's
            // Accept header asks for.
            return Request.CreateResponse(HttpStatusCode.OK, dashboard, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// Returns a plain string rather than a response message. It throws if the state directory
        /// does not exist, because the file listing it relies on does.
        /// </summary>
        [HttpGet]
        public string GetFailedOperationDetail()
        {
            // Uses the same listing and the same exact-name lookup as the status check, so this
            // detail and the failed status always refer to the same file.
            List<FileInfo> triggerFiles = GetDeployCommandFiles(DiskService.GetStateDirectory());

            var failedFile = GetTriggerFile(triggerFiles, "deploy-failed");

            // Returns the raw text of the failed marker file. "{}" stands in when there is no
            // failure marker, so the caller always receives something to parse as JSON.
            return failedFile == null ? "{}" : File.ReadAllText(failedFile.FullName);
        }

        /// <summary>
        /// The state directory is looked up again on each call rather than held in a field.
        /// </summary>
        private Status GetStatus()
        {
            var stateDirectory = DiskService.GetStateDirectory();
            List<FileInfo> triggerFiles = GetDeployCommandFiles(stateDirectory);

            return ParseStatus(triggerFiles);
        }

        /// <summary>
        /// Only files directly in the state directory are listed. The pattern also picks up
        /// unrelated names such as "deploy-x.log", and the exact-name lookups then ignore them.
        /// EnumerateFiles throws if the directory does not exist.
        /// </summary>
        private static List<FileInfo> GetDeployCommandFiles(string stateDirectory)
        {
            var di = new DirectoryInfo(stateDirectory);
            // ToList takes one snapshot of the directory. The status lookups then all search the
            // same list instead of listing the disk again, so they cannot see files appear or
            // vanish between checks.
            return di.EnumerateFiles("deploy*.*", SearchOption.TopDirectoryOnly).ToList();
        }

        /// <summary>
        /// Example: the directory holds deploy-complete and deploy-export. There is no
        /// deploy-progress or deploy, so the deploy-export check matches first and the result is
        /// "Write pending" with that file's time. The completed marker is not reported.
        /// </summary>
        private Status ParseStatus(List<FileInfo> deployCommandFiles)
        {
            // No deploy-prefixed files at all means nothing is queued and there is no previous
            // outcome to show.
            if(deployCommandFiles.Any() is false)
            {
                // A status built from the message alone has no formatted time (it stays null) and
                // does not flag a failure.
                return new Status("Ready");
            }

            // find the main trigger
            // if there's a deploy-progress, we are deploying
            var file = GetTriggerFile(deployCommandFiles, "deploy-progress");
            if (file != null)
            {
                // The time shown is the marker file's last write time, so it reflects when the
                // marker was last touched, not when the operation started.
                return new Status("Deployment operation in progress", file.LastWriteTime);
            }

            // Checks run in a fixed precedence. An operation in progress outranks anything
            // pending. Pending read, write and signature markers outrank the failed and complete
            // outcomes. So a stale "deploy-failed" file is only reported once no other marker is
            // present.
            file = GetTriggerFile(deployCommandFiles, "deploy");
            if (file != null)
            {
                // The lookup matches the whole file name, so "deploy-export" or "deploy.txt" never
                // count as the plain "deploy" marker.
                return new Status("Read pending", file.LastWriteTime);
            }

            file = GetTriggerFile(deployCommandFiles, "deploy-export");
            if (file != null)
            {
                return new Status("Write pending", file.LastWriteTime);
            }

            file = GetTriggerFile(deployCommandFiles, "deploy-clearsignatures");
            if (file != null)
            {
                return new Status("Clear signatures pending", file.LastWriteTime);
            }

            file = GetTriggerFile(deployCommandFiles, "deploy-setsignatures");
            if (file != null)
            {
                return new Status("Set signatures pending", file.LastWriteTime);
            }

            file = GetTriggerFile(deployCommandFiles, "deploy-failed");
            if (file != null)
            {
                // This is the only branch that sets the failure flag. The dashboard can pair it
                // with GetFailedOperationDetail, which reads the same file.
                return new Status("Last deployment operation failed", file.LastWriteTime, true);
            }

            file = GetTriggerFile(deployCommandFiles, "deploy-complete");
            if (file != null)
            {
                return new Status("Last deployment operation completed", file.LastWriteTime);
            }

            // This is reached when deploy-prefixed files exist but none has a recognised marker
            // name.
            return new Status("Ready");
        }

        /// <summary>
        /// Matches the full file name, extension included, ignoring case, and returns null when
        /// nothing matches. SingleOrDefault throws if two listed names differ only in case, which
        /// can only happen on a case-sensitive file system.
        /// </summary>
        private static FileInfo GetTriggerFile(List<FileInfo> deployCommandFiles, string name)
            => deployCommandFiles.SingleOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Example: an Operation of "Deploy-Export" becomes "deploy-export", passes the check, and
        /// gets 200. "deploy-failed", an empty body or an unknown name gets 400, and nothing is
        /// written.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage TriggerOperation(TriggerOperationCommand command)
        {
            // A null command or a null operation becomes null here and fails the whitelist check,
            // giving 400 rather than an exception. Lowercasing makes the match case-insensitive.
            var operation = command?.Operation?.ToLowerInvariant();
            // Only these four names may be written as marker files. The progress, failed and
            // complete names are left out, so a client cannot fake a state that the status check
            // reports.
            if (!(new[] { "deploy", "deploy-export", "deploy-clearsignatures", "deploy-setsignatures" }.Contains(operation)))
            {
                // The body is a plain message string, not a structured error.
                return Request.CreateResponse(HttpStatusCode.BadRequest, "Operation not recognized.");
            }

            // The lowercased name is what gets written, so the marker's name matches the exact
            // names the status check and the file listing look for.
            TriggerOperation(operation);

            return Request.CreateResponse(HttpStatusCode.OK, "Operation triggered.");
        }

        /// <summary>
        /// Receives only names that have already passed the whitelist in the public action.
        /// </summary>
        private void TriggerOperation(string operationTrigger)
        {
            // The state directory is resolved at write time, in the same way the status check
            // resolves it at read time.
            var directory = new DirectoryInfo(DiskService.GetStateDirectory());
            // Writing the marker only queues the operation. Its effect shows up later in the
            // status as the marker files change.
            DiskHelper.WriteDeployMarkerFile(directory, operationTrigger);
        }

        /// <summary>
        /// Bound from the POST body. Operation carries the marker name and is compared
        /// case-insensitively by the action.
        /// </summary>
        public class TriggerOperationCommand
        {
            public string Operation { get; set; }
        }

        /// <summary>
        /// Returns a read-only snapshot of the deploy settings. Enum values are sent as their
        /// names, and TimeSpan values are sent as total seconds.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage GetConfigurationDetails()
        {
            // Example: a session timeout of one and a half minutes becomes 90 and one of 250
            // milliseconds becomes 0.25, because TotalSeconds keeps the fraction as a double.
            var configurationModel = new ConfigurationModel
            {
                ExcludedEntityTypes = _deploySettings.ExcludedEntityTypes,
                IgnoreBrokenDependencies = _deploySettings.IgnoreBrokenDependencies,
                IgnoreBrokenDependenciesBehavior = _deploySettings.IgnoreBrokenDependenciesBehavior.ToString(),
                TransferFormsAsContent = _deploySettings.TransferFormsAsContent,
                TransferDictionaryAsContent = _deploySettings.TransferDictionaryAsContent,
                ExportMemberGroups = _deploySettings.ExportMemberGroups,
                AllowMembersDeploymentOperations = _deploySettings.AllowMembersDeploymentOperations.ToString(),
                TransferMemberGroupsAsContent = _deploySettings.TransferMemberGroupsAsContent,
                SessionTimeout = _deploySettings.SessionTimeout.TotalSeconds,
                HttpClientTimeout = _deploySettings.HttpClientTimeout.TotalSeconds,
                DatabaseCommandTimeout = _deploySettings.DatabaseCommandTimeout.TotalSeconds,
                SourceDeployTimeout = _deploySettings.SourceDeployTimeout.TotalSeconds,
                DiskOperationsTimeout = _deploySettings.DiskOperationsTimeout.TotalSeconds,
                AllowDomainsDeploymentOperations = _deploySettings.AllowDomainsDeploymentOperations.ToString(),
                ReloadMemoryCacheFollowingDiskReadOperation = _deploySettings.ReloadMemoryCacheFollowingDiskReadOperation,
                SourceDeployBatchSize = _deploySettings.SourceDeployBatchSize,
                MediaFileChecksumCalculationMethod = _deploySettings.MediaFileChecksumCalculationMethod.ToString(),
                NumberOfSignaturesToUseAllRelationCache = _deploySettings.NumberOfSignaturesToUseAllRelationCache,
                ContinueOnMediaFilePathTooLongException = _deploySettings.ContinueOnMediaFilePathTooLongException
            };

            return Request.CreateResponse(HttpStatusCode.OK, configurationModel, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// With DataContract, the JSON serializer only writes members marked DataMember, under the
        /// names given. Renaming a property therefore does not change the JSON keys the dashboard
        /// reads.
        /// </summary>
        [DataContract]
        private class ConfigurationModel
        {
            [DataMember(Name = "excludedEntityTypes")]
            public IEnumerable<string> ExcludedEntityTypes { get; set; }

            [DataMember(Name = "ignoreBrokenDependencies")]
            public bool IgnoreBrokenDependencies { get; set; }

            [DataMember(Name = "ignoreBrokenDependenciesBehavior")]
            public string IgnoreBrokenDependenciesBehavior { get; set; }

            [DataMember(Name = "transferFormsAsContent")]
            public bool TransferFormsAsContent { get; set; }

            [DataMember(Name = "transferDictionaryAsContent")]
            public bool TransferDictionaryAsContent { get; set; }

            [DataMember(Name = "exportMemberGroups")]
            public bool ExportMemberGroups { get; set; }

            /// <summary>
            /// Carries the enum's name from ToString rather than its number.
            /// </summary>
            [DataMember(Name = "allowMembersDeploymentOperations")]
            public string AllowMembersDeploymentOperations { get; set; }

            [DataMember(Name = "transferMemberGroupsAsContent")]
            public bool TransferMemberGroupsAsContent { get; set; }

            /// <summary>
            /// Value in seconds, as produced by TotalSeconds. The same holds for the other timeout
            /// fields below.
            /// </summary>
            [DataMember(Name = "sessionTimeout")]
            public double SessionTimeout { get; set; }

            [DataMember(Name = "httpClientTimeout")]
            public double HttpClientTimeout { get; set; }

            [DataMember(Name = "databaseCommandTimeout")]
            public double DatabaseCommandTimeout { get; set; }

            [DataMember(Name = "sourceDeployTimeout")]
            public double SourceDeployTimeout { get; set; }

            [DataMember(Name = "diskOperationsTimeout")]
            public double DiskOperationsTimeout { get; set; }

            [DataMember(Name = "allowDomainsDeploymentOperations")]
            public string AllowDomainsDeploymentOperations { get; set; }

            [DataMember(Name = "reloadMemoryCacheFollowingDiskReadOperation")]
            public bool ReloadMemoryCacheFollowingDiskReadOperation { get; set; }

            /// <summary>
            /// A null batch size is serialised as null.
            /// </summary>
            [DataMember(Name = "sourceDeployBatchSize")]
            public int? SourceDeployBatchSize { get; set; }

            /// <summary>
            /// Carries the enum's name from ToString.
            /// </summary>
            [DataMember(Name = "mediaFileChecksumCalculationMethod")]
            public string MediaFileChecksumCalculationMethod { get; set; }

            [DataMember(Name = "numberOfSignaturesToUseAllRelationCache")]
            public int NumberOfSignaturesToUseAllRelationCache { get; set; }

            [DataMember(Name = "continueOnMediaFilePathTooLongException")]
            public bool ContinueOnMediaFilePathTooLongException { get; set; }
        }

        /// <summary>
        /// Work runs in three passes: database rows per category, then file-only rows, then
        /// sorting. The file-only pass relies on the categories created in the first pass.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage GetSchemaComparison()
        {
            // Starts with an empty category dictionary. Categories that are excluded or
            // transferred as content are never added to it.
            var schemaComparisonModel = new SchemaComparisonModel();

            // Each database entity is checked against this directory for a matching exported file.
            var artifactDirectory = DiskService.GetArtifactDirectory();
            // All artifacts are read from disk once and reused by every category and by the
            // missing-file pass.
            IList<IArtifact> diskArtifactsList = GetArtifactsFromDisk(artifactDirectory);
            // A single cache is shared across all categories of one comparison, so lookups
            // repeated by the connectors can be reused within this request.
            IContextCache cache = new DictionaryCache();

            // Category names must be unique across core and plugin types. Each category is added
            // with Dictionary.Add, which throws on a duplicate key and fails the whole request.
            AddSchemaComparisonForDataTypes(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForDictionaryItems(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForDocumentTypes(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForLanguages(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForMacros(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForMediaTypes(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForMemberGroups(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForMemberTypes(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForRelationTypes(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForTemplates(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);
            AddSchemaComparisonForPluginRegisteredEntities(schemaComparisonModel, artifactDirectory, diskArtifactsList, cache);

            // Each call looks only at artifacts whose Udi entity type matches its category and
            // that are not already listed. An artifact with a matching database entity is
            // therefore never counted twice.
            AddDataTypeDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddDictionaryItemDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddDocumentTypeDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddLanguageDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddMacroDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddMediaTypeDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddMemberGroupDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddMemberTypeDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddRelationTypeDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddTemplateDiskArtifactsMissingFromDatabase(schemaComparisonModel, diskArtifactsList);
            AddDiskArtifactsMissingFromDatabaseForPluginRegisteredEntities(schemaComparisonModel, diskArtifactsList);

            // Categories are rebuilt in order of their display name, using the current culture's
            // string comparison.
            schemaComparisonModel.ComparisonData = schemaComparisonModel.ComparisonData
                .OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // sort within each category too
            List<string> categoryKeys = schemaComparisonModel.ComparisonData.Keys.ToList();
            // The keys are copied first because assigning through the indexer while enumerating
            // Keys would throw InvalidOperationException.
            for (var i = 0; i < categoryKeys.Count; i++)
            {
                // Example: the Templates category holds "Main (main)" from the database and then a
                // file-only "Blog" appended at its end. After this sort, "Blog" comes first.
                var key = categoryKeys[i];
                schemaComparisonModel.ComparisonData[key] = schemaComparisonModel.ComparisonData[key]
                    .OrderBy(x => x.Label).ToList();
            }

            // The category order reaches the JSON only through the order in which the rebuilt
            // dictionary enumerates its entries.
            return Request.CreateResponse(HttpStatusCode.OK, schemaComparisonModel, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// ToList forces the read once, so the many later lookups search this list in memory
        /// instead of going back to the directory.
        /// </summary>
        private static IList<IArtifact> GetArtifactsFromDisk(string artifactDirectory)
            => DiskService.ReadArtifacts(artifactDirectory).ToList();

        /// <summary>
        /// Every core category method follows the same steps: leave the category out if its type is
        /// excluded, fetch all entities, and map each one to a row. A data type row is labelled by
        /// name only.
        /// </summary>
        private void AddSchemaComparisonForDataTypes(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            if (_deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.DataType))
            {
                return;
            }

            IEnumerable<IDataType> dataTypes = _dataTypeService.GetAll();

            model.ComparisonData.Add("Data types", dataTypes
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.Name, artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForDictionaryItems(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            // Dictionary items sent as content are not schema, so they get no category and
            // therefore no file-only rows either.
            if (_deploySettings.TransferDictionaryAsContent || _deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.DictionaryItem))
            {
                return;
            }

            // The label for these rows is the item's key, not a translated value.
            IEnumerable<IDictionaryItem> dictionaryItems = _localizationService.GetDictionaryItemDescendants(null);

            model.ComparisonData.Add("Dictionary items", dictionaryItems
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.ItemKey, artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForDocumentTypes(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            if (_deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.DocumentType))
            {
                return;
            }

            IEnumerable<IContentType> documentTypes = _contentTypeService.GetAll();

            // Document types are labelled as name followed by alias in brackets, so two types with
            // the same name can still be told apart.
            model.ComparisonData.Add("Document types", documentTypes
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.Name + " (" + x.Alias + ")", artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForLanguages(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            if (_deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.Language))
            {
                return;
            }

            IEnumerable<ILanguage> languages = _localizationService.GetAllLanguages();

            // Example: a language with culture name Danish and culture code da-DK gets the label
            // "Danish (da-DK)".
            model.ComparisonData.Add("Languages", languages
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.CultureName + " (" + x.CultureInfo.Name + ")", artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForMacros(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            if (_deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.Macro))
            {
                return;
            }

            // This order is overridden by the later label sort.
            var macros = _macroService.GetAll().OrderBy(x => x.Name);

            model.ComparisonData.Add("Macros", macros
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.Name + " (" + x.Alias + ")", artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForMediaTypes(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            if (_deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.MediaType))
            {
                return;
            }

            IEnumerable<IMediaType> mediaTypes = _mediaTypeService.GetAll();

            model.ComparisonData.Add("Media types", mediaTypes
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.Name + " (" + x.Alias + ")", artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForMemberGroups(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            // Member groups sent as content are skipped for the same reason as dictionary items.
            if (_deploySettings.TransferMemberGroupsAsContent || _deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.MemberGroup))
            {
                return;
            }

            // Member group rows are labelled by name alone.
            IEnumerable<IMemberGroup> memberGroups = _memberGroupService.GetAll();

            model.ComparisonData.Add("Member groups", memberGroups
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.Name, artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForMemberTypes(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            if (_deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.MemberType))
            {
                return;
            }

            IEnumerable<IMemberType> memberTypes = _memberTypeService.GetAll();

            model.ComparisonData.Add("Member types", memberTypes
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.Name + " (" + x.Alias + ")", artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForRelationTypes(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            if (_deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.RelationType))
            {
                return;
            }

            // Relation types come from the relation service, not from a type service of their own.
            IEnumerable<IRelationType> relationTypes = _relationService.GetAllRelationTypes();

            model.ComparisonData.Add("Relation types", relationTypes
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.Name + " (" + x.Alias + ")", artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        private void AddSchemaComparisonForTemplates(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            if (_deploySettings.ExcludedEntityTypes.Contains(Constants.UdiEntityType.Template))
            {
                return;
            }

            // Templates come from the file service. Their rows use name plus alias.
            IEnumerable<ITemplate> templates = _fileService.GetTemplates();

            model.ComparisonData.Add("Templates", templates
                .Select(x => CreateSchemaComparisonDetailFromEntity(x, x.Name + " (" + x.Alias + ")", artifactDirectory, diskArtifacts, contextCache)).ToList());
        }

        /// <summary>
        /// Each plugin type's getter is invoked once per comparison. It supplies the Udi, the
        /// entity object and the label for each row, so these rows do not need IEntity.
        /// </summary>
        private void AddSchemaComparisonForPluginRegisteredEntities(SchemaComparisonModel model, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            foreach (DeployDiskRegisteredEntityTypeDetail pluginRegisteredEntityType
                in GetPluginRegisteredEntityTypes())
            {
                // The getter is never null here, because GetPluginRegisteredEntityTypes filters
                // out types without one.
                IEnumerable<DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail> entities = pluginRegisteredEntityType.InstalledEntitiesGetter();
                model.ComparisonData.Add(pluginRegisteredEntityType.Name, entities
                    .Select(x => CreateSchemaComparisonDetailFromEntity(x.Udi, x.Entity, x.Name, artifactDirectory, diskArtifacts, contextCache)).ToList());
            }
        }

        /// <summary>
        /// Core types are left out because each has its own method above. Types with no getter for
        /// installed entities are left out because they cannot be listed. Excluded types are
        /// honoured here as well as in the core methods.
        /// </summary>
        private IEnumerable<DeployDiskRegisteredEntityTypeDetail> GetPluginRegisteredEntityTypes() =>
            DeployConstants.DiskEntityTypes.Where(x => !DeployConstants.CoreDiskEntityTypes.Contains(x.EntityType)
                                                    && x.InstalledEntitiesGetter != null
                                                    && !_deploySettings.ExcludedEntityTypes.Contains(x.EntityType));

        /// <summary>
        /// Derives the Udi from the entity and then defers to the Udi overload, so core and plugin
        /// rows share one code path.
        /// </summary>
        private SchemaComparisonDetail CreateSchemaComparisonDetailFromEntity(IEntity entity, string label, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            var udi = entity.GetUdi();
            return CreateSchemaComparisonDetailFromEntity(udi, entity, label, artifactDirectory, diskArtifacts, contextCache);
        }

        /// <summary>
        /// This overload serves plugin entities, which supply their Udi and label directly and need
        /// not implement IEntity.
        /// </summary>
        private SchemaComparisonDetail CreateSchemaComparisonDetailFromEntity(Udi udi, object entity, string label, string artifactDirectory, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            var filename = udi.ToString().Replace("umb://", string.Empty).Replace("/", "__") + ".uda";
            // FileExists checks the expected path on disk, while IsUpToDate finds the artifact by
            // Udi in the list read earlier. The two values are worked out independently of each
            // other.
            return new SchemaComparisonDetail
            {
                Udi = udi,
                FileName = filename,
                UmbracoExists = true,
                FileExists = File.Exists(Path.Combine(artifactDirectory, filename)),
                Label = label,
                IsUpToDate = IsSchemaUpToDate(udi, entity, diskArtifacts, contextCache)
            };
        }

        /// <summary>
        /// These methods pass AddMissingArtifacts the category key, the Udi entity type to match,
        /// and a label built from the artifact itself, because a file-only row has no entity to
        /// read a label from.
        /// </summary>
        private void AddDataTypeDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            AddMissingArtifacts(model, diskArtifacts, "Data types", Constants.UdiEntityType.DataType, x => x.Name);
        }

        private void AddDictionaryItemDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            AddMissingArtifacts(model, diskArtifacts, "Dictionary items", Constants.UdiEntityType.DictionaryItem, x => x.Name);
        }

        private void AddDocumentTypeDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            AddMissingArtifacts(model, diskArtifacts, "Document types", Constants.UdiEntityType.DocumentType, x => x.Name + " (" + x.Alias + ")");
        }

        private void AddLanguageDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            // File-only language rows are labelled with the artifact name alone.
            AddMissingArtifacts(model, diskArtifacts, "Languages", Constants.UdiEntityType.Language, x => x.Name);
        }

        private void AddMacroDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            AddMissingArtifacts(model, diskArtifacts, "Macros", Constants.UdiEntityType.Macro, x => x.Name + " (" + x.Alias + ")");
        }

        private void AddMediaTypeDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            AddMissingArtifacts(model, diskArtifacts, "Media types", Constants.UdiEntityType.MediaType, x => x.Name + " (" + x.Alias + ")");
        }

        private void AddMemberGroupDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            AddMissingArtifacts(model, diskArtifacts, "Member groups", Constants.UdiEntityType.MemberGroup, x => x.Name);
        }

        private void AddMemberTypeDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            AddMissingArtifacts(model, diskArtifacts, "Member types", Constants.UdiEntityType.MemberType, x => x.Name + " (" + x.Alias + ")");
        }

        private void AddRelationTypeDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            AddMissingArtifacts(model, diskArtifacts, "Relation types", Constants.UdiEntityType.RelationType, x => x.Name + " (" + x.Alias + ")");
        }

        private void AddTemplateDiskArtifactsMissingFromDatabase(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            // File-only template rows are labelled with the name alone.
            AddMissingArtifacts(model, diskArtifacts, "Templates", Constants.UdiEntityType.Template, x => x.Name);
        }

        /// <summary>
        /// Uses the same filter as the database pass, so it only visits plugin categories that were
        /// actually created.
        /// </summary>
        private void AddDiskArtifactsMissingFromDatabaseForPluginRegisteredEntities(SchemaComparisonModel model, IList<IArtifact> diskArtifacts)
        {
            foreach (DeployDiskRegisteredEntityTypeDetail pluginRegisteredEntityType
                in GetPluginRegisteredEntityTypes())
            {
                AddMissingArtifacts(model, diskArtifacts, pluginRegisteredEntityType.Name, pluginRegisteredEntityType.EntityType, x => x.Name);
            }
        }

        /// <summary>
        /// Example: the category already has rows for Udis A and B, and the disk holds A, B and C
        /// of this type plus D of another type. Only C is appended. The inner Select scans all
        /// existing rows for each disk artifact.
        /// </summary>
        private void AddMissingArtifacts(SchemaComparisonModel model, IList<IArtifact> diskArtifacts, string key, string entityType, Func<IArtifact, string> labelGetter)
        {
            // Only categories already filled by the database pass get file-only rows. Excluded
            // types, and types transferred as content, therefore never show disk artifacts. This
            // pass must run after the AddSchemaComparisonFor calls.
            if (!model.ComparisonData.ContainsKey(key))
            {
                return;
            }

            var comparisonData = model.ComparisonData[key];
            // ToList finishes the query before any row is appended, so the rows added below are
            // not part of the scan that finds them.
            var missingDiskArtifacts =
                diskArtifacts
                    .Where(x =>
                        x.Udi.EntityType == entityType
                        && !comparisonData.Select(y => y.Udi).Contains(x.Udi))
                    .ToList();

            if (!missingDiskArtifacts.Any())
            {
                return;
            }

            foreach (IArtifact missingDiskArtifact in missingDiskArtifacts)
            {
                // File-only rows are appended to the end of the category. The label sort in
                // GetSchemaComparison puts them in place afterwards.
                comparisonData.Add(CreateSchemaComparisonDetailFromFile(missingDiskArtifact.Udi, labelGetter(missingDiskArtifact)));
            }
        }

        /// <summary>
        /// A row built from a file alone has no database entity. It is therefore always reported as
        /// existing only on disk and never up to date.
        /// </summary>
        private SchemaComparisonDetail CreateSchemaComparisonDetailFromFile(Udi udi, string label)
        {
            // Builds the file name by the same rule as the entity overload. The two must stay in
            // step or the same Udi would show different file names.
            var filename = udi.ToString().Replace("umb://", string.Empty).Replace("/", "__") + ".uda";
            return new SchemaComparisonDetail
            {
                Udi = udi,
                FileName = filename,
                UmbracoExists = false,
                FileExists = true,
                Label = label,
                IsUpToDate = false
            };
        }

        /// <summary>
        /// An entity counts as up to date only when a disk artifact with the same Udi exists and
        /// its checksum equals the checksum the connector computes from the database.
        /// SingleOrDefault throws if two disk artifacts share a Udi.
        /// </summary>
        private bool IsSchemaUpToDate(Udi udi, object entity, IEnumerable<IArtifact> diskArtifacts, IContextCache contextCache)
        {
            // Every entity type reaching this point needs a registered connector, or the
            // comparison request fails.
            var serviceConnector = _serviceConnectorFactory.GetConnector(udi.EntityType);
            // The shared cache is passed through, so data that several connectors look up during
            // one comparison can be reused.
            var artifactFromDatabase = serviceConnector.GetArtifact(entity, contextCache);
            var checksum = artifactFromDatabase.Checksum;
            // Finds the file artifact by Udi in the list already read, not by the expected file
            // name.
            var artifactFromFile = diskArtifacts.SingleOrDefault(x => x.Udi == udi);
            // An entity with no matching file artifact is reported as out of date, not as an
            // error.
            return artifactFromFile != null && checksum == artifactFromFile.Checksum;
        }

        /// <summary>
        /// Serves the detail view for one row. It gives both artifacts side by side so the client
        /// can show where they differ.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage GetSchemaComparisonForEntity(Udi udi)
        {
            // A fresh cache is built per request; nothing is shared with the whole-schema
            // comparison.
            IContextCache contextCache = new DictionaryCache();
            // The connector lookup and the entity read both depend on the Udi's entity type being
            // supported.
            IServiceConnector connector = _serviceConnectorFactory.GetConnector(udi.EntityType);
            // Reads every artifact from disk again to find just this one, so the cost grows with
            // the size of the artifact directory.
            var artifactsFromFile = GetArtifactsFromDisk(DiskService.GetArtifactDirectory());
            // ArtifactFromFile is null when no disk artifact has this Udi. The database artifact
            // is fetched by Udi through the connector.
            var model = new SchemaComparisonForEntityModel
            {
                ArtifactFromUmbraco = connector.GetArtifact(udi, contextCache),
                ArtifactFromFile = artifactsFromFile.SingleOrDefault(x => x.Udi == udi)
            };

            return Request.CreateResponse(HttpStatusCode.OK, model, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// Builds the whole archive in memory before sending it, so memory use grows with the total
        /// size of the artifacts. With no .uda files, the response is still a valid archive with no
        /// entries.
        /// </summary>
        [HttpGet]
        public async Task<HttpResponseMessage> DownloadDeployArtifacts()
        {
            // Only top-level .uda files are included. Subdirectories are ignored.
            string[] deployArtifacts = Directory.GetFiles(DiskService.GetArtifactDirectory(), "*.uda");

            using (var zipFileMemoryStream = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives the archive's disposal.
                // Disposing the archive writes the central directory, so the bytes are complete
                // only after this block ends.
                using (var zipArchive = new ZipArchive(zipFileMemoryStream, ZipArchiveMode.Update, true))
                {
                    // Entries are added one after another. Each entry's stream is closed before
                    // the next entry is created, which keeps at most one entry open at a time.
                    foreach (var deployArtifact in deployArtifacts)
                    {
                        await AddDeployArtifactToZip(deployArtifact, zipArchive);
                    }
                }

                // The stream is rewound before its bytes are copied into the response.
                zipFileMemoryStream.Seek(0, SeekOrigin.Begin);

                // ToArray copies the bytes, so disposing the memory stream when the using block
                // ends does not affect the content already sent.
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(zipFileMemoryStream.ToArray())
                    {
                        Headers =
                        {
                            ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
                            {
                                FileName = "DeployArtifacts.zip"
                            },
                            ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream")
                        }
                    },
                    Headers = { { "x-filename", "DeployArtifacts.zip" } }
                };
            }
        }

        /// <summary>
        /// Creates one entry per file and copies the file's bytes into it asynchronously. Both
        /// streams are closed when the copy ends, even if it throws.
        /// </summary>
        private static async Task AddDeployArtifactToZip(string deployArtifact, ZipArchive zipArchive)
        {
            var filename = Path.GetFileName(deployArtifact);
            // Entries use the bare file name, so the archive is flat.
            var fileInArchive = zipArchive.CreateEntry(filename);

            using (Stream entryStream = fileInArchive.Open())
            using (FileStream fileStream = File.OpenRead(deployArtifact))
            {
                await fileStream.CopyToAsync(entryStream);
            }
        }

        /// <summary>
        /// Maps each category display name to its rows. It is serialised as one JSON object whose
        /// keys are those names.
        /// </summary>
        [DataContract]
        private class SchemaComparisonModel
        {
            [DataMember(Name = "schemaComparison")]
            public IDictionary<string, IList<SchemaComparisonDetail>> ComparisonData { get; set; } = new Dictionary<string, IList<SchemaComparisonDetail>>();
        }

        /// <summary>
        /// Three shapes occur. Database-only rows have UmbracoExists true and FileExists false.
        /// Rows found in both places are up to date only when the checksums match. File-only rows
        /// have UmbracoExists false, FileExists true and IsUpToDate false.
        /// </summary>
        [DataContract]
        private class SchemaComparisonDetail
        {
            [DataMember(Name = "udi")]
            public Udi Udi { get; set; }

            [DataMember(Name = "umbracoExists")]
            public bool UmbracoExists { get; set; }

            [DataMember(Name = "fileExists")]
            public bool FileExists { get; set; }

            [DataMember(Name = "filename")]
            public string FileName { get; set; }

            [DataMember(Name = "label")]
            public string Label { get; set; }

            [DataMember(Name = "isUpToDate")]
            public bool IsUpToDate { get; set; }
        }

        /// <summary>
        /// Either artifact may be null. In particular, the file artifact is null when the artifact
        /// directory has none with the requested Udi.
        /// </summary>
        [DataContract]
        private class SchemaComparisonForEntityModel
        {
            [DataMember(Name = "artifactFromUmbraco")]
            public IArtifact ArtifactFromUmbraco { get; set; }

            [DataMember(Name = "artifactFromFile")]
            public IArtifact ArtifactFromFile { get; set; }
        }

        /// <summary>
        /// Uses public fields rather than properties. With DataContract, the DataMember attributes
        /// on fields still set the JSON names.
        /// </summary>
        [DataContract]
        private class Dashboard
        {
            [DataMember(Name = "version")]
            public string Version;
            [DataMember(Name = "status")]
            public Status Status;
        }

        /// <summary>
        /// Immutable once built. Get-only properties marked DataMember are still written to the
        /// JSON.
        /// </summary>
        [DataContract]
        private class Status
        {
            /// <summary>
            /// Used for "Ready", where there is no marker time. FormattedDateTime stays null and
            /// LastOperationFailed stays false.
            /// </summary>
            public Status(string message)
            {
                Message = message;
            }

            /// <summary>
            /// Message is already set by the chained constructor, and the assignment here repeats
            /// it.
            /// </summary>
            public Status(string message, DateTime dateTime, bool lastOperationFailed = false)
                : this(message)
            {
                Message = message;
                // The "F" pattern formats as a full date and long time in the server's current
                // culture. The marker times are LastWriteTime values, which are local time.
                FormattedDateTime = dateTime.ToString("F");
                // Defaults to false, so only the failed-marker branch in ParseStatus turns it on.
                LastOperationFailed = lastOperationFailed;
            }

            [DataMember(Name = "message")]
            public string Message { get; }
            [DataMember(Name = "formattedDateTime")]
            public string FormattedDateTime { get; }
            [DataMember(Name = "lastOperationFailed")]
            public bool LastOperationFailed { get; }
        }
    }
}
