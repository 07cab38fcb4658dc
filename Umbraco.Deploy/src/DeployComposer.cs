/*
 * Registers Umbraco Deploy's services in the Umbraco 8 dependency container at startup, and runs
 * only at runtime level Run. Composition runs after the core composers and before user composers.
 * Compose first lets the base class register DeployComponent, then adds configs, single-instance
 * services, type-scanned connector collections and factory-built services. Then ApplySettings
 * binds configured value connector aliases into the value connector builder and fills the static
 * entity type lists on DeployConstants, based on the edition and settings. The lists are added to
 * in place and are not cleared first. Last, the content dashboard is removed on older Umbraco
 * versions.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Semver;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Configuration;
using Umbraco.Core.Configuration.UmbracoSettings;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Mapping;
using Umbraco.Core.Models.Entities;
using Umbraco.Core.Services;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Configuration.UI;
using Umbraco.Deploy.Connectors.DataTypeConfigurationConnectors.Services;
using Umbraco.Deploy.Connectors.GridCellValueConnectors.Services;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Connectors.ServiceConnectors.Services;
using Umbraco.Deploy.Mapping;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Disk;
using Umbraco.Deploy.Environments;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Facade;
using Umbraco.Deploy.Files;
using Umbraco.Deploy.Persistence;
using Umbraco.Deploy.Security;
using Umbraco.Deploy.Transfer;
using Umbraco.Deploy.Transfer.Queue;
using Umbraco.Deploy.Work;
using Umbraco.Deploy.Work.BackgroundTasks;
using Umbraco.Deploy.Work.Mismatch;
using Umbraco.Web;
using Umbraco.Deploy.Connectors.ValueConnectors.Services;
using Umbraco.Web.Dashboards;
using Umbraco.Web.Scheduling;
using Umbraco.Deploy.Artifacts.Services;

namespace Umbraco.Deploy
{
    /// <summary>
    /// Used to initialize DI container.
    /// </summary>
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(ICoreComposer))]
    [ComposeBefore(typeof(IUserComposer))]
    public sealed class DeployComposer : ComponentComposer<DeployComponent>
    {
        /// <summary>
        /// Order matters here: the deploy configs are added before DeploySettings() is read for the
        /// transfer queue choice and for ApplySettings. The value connector builder must exist
        /// before ApplySettings can bind aliases into it.
        /// </summary>
        public override void Compose(Composition composition)
        {
            // The generic base composer registers DeployComponent, so its Initialize runs once the
            // container is built.
            base.Compose(composition);

            // Adds the dictionary item mapping to the definitions that UmbracoMapper uses.
            composition.WithCollectionBuilder<MapDefinitionCollectionBuilder>()
                .Add<DictionaryItemArtifactMap>();

            // Must run before any DeploySettings() call below, which reads the configs added here.
            composition.Configs.AddDeployConfigs();

            // settings
            composition.Configs.AddDeploySettings();

            // RegisterUnique keeps one registration per service type. Most services below are
            // resolved as one shared instance.
            composition.RegisterUnique<ILicensing, Licensing>();

            // link parser
            composition.RegisterUnique<ILocalLinkParser, LocalLinkParser>();

            // image source parser
            composition.RegisterUnique<IImageSourceParser, ImageSourceParser>();

            // macro parser
            composition.RegisterUnique<IMacroParser, MacroParser>();

            // Refreshes signatures
            composition.RegisterUnique<ISignatureService, SignatureRefresher>();

            // Retrieve user permissions service
            composition.RegisterUnique<IRetrieveUserPermissions, NullRetrieveUserPermissionsService>();

            // Work environment
            composition.RegisterUnique<WorkEnvironment>();

            // Grid helper used when grid values are handled by the connectors registered below.
            composition.RegisterUnique<IGridHelper, GridHelper>();

            // Used for lookups of artifact dependencies
            composition.RegisterUnique<ArtifactRelator>();

            // Creates grid cell value connectors. The set of available cell connectors comes from
            // the grid cell collection filled below.
            composition.RegisterUnique<IGridCellValueConnectorFactory, DefaultGridCellValueConnectorFactory>();

            // Signature repository
            composition.RegisterUnique<ISignatureRepository, SignatureRepository>();

            // Resolve mismatch in schema
            composition.RegisterUnique<IResolveSchemaMismatch, CannotResolveSchemaMismatch>();

            // Factory used to create work items for the work engine
            composition.RegisterUnique<IWorkItemFactory, WorkItemFactory>();

            // Used to find out if an artifact has a collision with an existingartifact
            composition.RegisterUnique<IArtifactCollisionDetector, ArtifactCollisionDetector>();

            // Registers the disk entity service
            composition.RegisterUnique<IDiskEntityService, DiskService>();

            // Factory used to create disk work items for the work engine
            composition.RegisterUnique<IDiskWorkItemFactory, DiskWorkItemFactory>();

            // Registers a helper used in the default service connector.
            composition.RegisterUnique<IContainerConnectorHelper, ContainerConnectorHelper>();

            // Registers a service for retrieving the installed languages
            composition.RegisterUnique<IProvideInstalledLanguages, InstalledLanguages>();

            // Registers a service for adding and removing of selected entities
            composition.RegisterUnique<ITransferEntityService, TransferEntityService>();

            // Registers a transfer queue (database or runtime cache), depending on settings.
            if (composition.Configs.DeploySettings().UseDatabaseTransferQueue)
                composition.RegisterUnique<ITransferQueue, DatabaseTransferQueue>();
            else
                composition.RegisterUnique<ITransferQueue, RuntimeCacheTransferQueue>();

            // Value connectors
            var valueConnectors = composition.WithCollectionBuilder<ValueConnectorCollectionBuilder>()
                .Add(() => composition.TypeLoader.GetTypes<IValueConnector>());

            // Like the value connector builder just above it, this collection is filled by
            // TypeLoader scanning for every type that implements the interface. The lambda defers
            // the scan until the collection is built. The value connector builder is kept in a
            // variable so ApplySettings can later bind configured aliases into it.
            composition.WithCollectionBuilder<GridCellValueConnectorCollectionBuilder>()
                .Add(() => composition.TypeLoader.GetTypes<IGridCellValueConnector>());

            // Data type configuration connectors are gathered the same way, by type scanning.
            composition.WithCollectionBuilder<DataTypeConfigurationConnectorCollectionBuilder>()
                .Add(() => composition.TypeLoader.GetTypes<IDataTypeConfigurationConnector>());

            // service connectors
            composition.WithCollectionBuilder<ServiceConnectorCollectionBuilder>()
                .Add(() => composition.TypeLoader.GetTypes<IServiceConnector>());

            // File types are discovered by type scanning and collected in the same lazy way.
            composition.WithCollectionBuilder<FileTypeCollectionBuilder>()
                .Add(() => composition.TypeLoader.GetTypes<IFileType>());

            // TryGetInstance returns null rather than throwing when the collection cannot be
            // resolved, so the factory is always constructed.
            composition.RegisterUnique<IServiceConnectorFactory>(factory =>
                new DefaultServiceConnectorFactory(factory.TryGetInstance<ServiceConnectorCollection>()));

            // The factory lambda runs at resolution time, so it can use ICurrentEnvironmentInfo,
            // which is registered further down. The signature repository is resolved with
            // TryGetInstance and may be null. Every other dependency uses GetInstance, which
            // throws if it is missing.
            composition.RegisterUnique(factory => new CurrentEnvironment(
                factory.GetInstance<IServiceConnectorFactory>(),
                factory.TryGetInstance<ISignatureRepository>(),
                factory.GetInstance<WorkEnvironment>(),
                factory.GetInstance<IWorkItemFactory>(),
                factory.GetInstance<ArtifactRelator>(),
                factory.GetInstance<ILogger>(),
                factory.GetInstance<IEntityService>(),
                factory.GetInstance<IContentService>(),
                factory.GetInstance<UmbracoMapper>(),
                factory.GetInstance<ILocalizationService>(),
                factory.GetInstance<ILocalizedTextService>(),
                factory.GetInstance<ICurrentEnvironmentInfo>(),
                factory.GetInstance<ITransferEntityService>(),
                factory.GetInstance<IUserService>(),
                factory.GetInstance<IUmbracoContextAccessor>()));

            // Retrieves information from the configuration file
            composition.RegisterUnique<IExtractEnvironmentInfo, ConfigurationEnvironmentInfoExtractor>();

            // The artifact file system is built with its parameterless constructor the first time
            // it is resolved.
            composition.RegisterUnique<IArtifactFileSystem>(factory =>
                new ArtifactFileSystem());

            composition.RegisterUnique<IImageSourceParser, ImageSourceParser>();

            // Scope provider
            composition.RegisterUnique<IDeployScopeProvider, DeployScopeProvider>();
            // The lambda defers reading the Security section of the Umbraco settings until the
            // service is first resolved.
            composition.RegisterUnique<ISecuritySection>(_ => composition.Configs.Settings().Security);
            // Request lifetime gives each HTTP request its own facade, unlike the single shared
            // instances registered around it.
            composition.Register<IUmbracoContextFacade, UmbracoContextFacade>(Lifetime.Request);

            // Registers the workspaces
            composition.RegisterUnique<IWorkspaces, DeployWorkspaces>();

            // Registers the current environment info
            composition.RegisterUnique<ICurrentEnvironmentInfo, NameResolvedCurrentEnvironmentInfo>();

            // Registers a factory to create ClientConfiguration objects
            composition.RegisterUnique<IClientConfigurationInfoFactory, ClientConfigurationInfoFactory>();

            // A single background runner for disk read tasks. Hosted = true registers the runner
            // with the hosting environment, so it takes part in application shutdown. Its name
            // identifies the runner in log output.
            composition.RegisterUnique(factory => new BackgroundTaskRunner<DiskReadTask>(
                "UmbracoDeployExtractionRunner",
                new BackgroundTaskRunnerOptions { Hosted = true },
                factory.GetInstance<ILogger>()));

            // settings
            var deploySettings = composition.Configs.DeploySettings();
            // Runs after the value connector builder exists, so configured aliases are bound
            // before the container builds the collection.
            ApplySettings(deploySettings, valueConnectors);

            // remove the default content dashboard
            RemoveDefaultDashboard(composition);
        }

        /// <summary>
        /// Registers the deployable entity types first, then validates each configured value
        /// connector entry in order. The first invalid entry throws ConfigurationErrorsException.
        /// Entries before it have already been bound by then. If there are no value connector
        /// entries, the method returns after the entity types are registered.
        /// </summary>
        private static void ApplySettings(IDeploySettings deploySettings, ValueConnectorCollectionBuilder valueConnectors)
        {
            // register deployable entities
            RegisterDeployableEntities(deploySettings);

            // ignore if there are no settings
            if (deploySettings?.ValueConnectors == null)
                return;

            foreach (var setting in deploySettings.ValueConnectors)
            {
                // A null, empty or whitespace-only alias is rejected before the type name is
                // looked at.
                if (string.IsNullOrWhiteSpace(setting.Alias))
                    throw new ConfigurationErrorsException("Invalid empty alias in UmbracoDeploy.Settings.config.");

                // The type name gets the same check before any type loading is tried.
                if (string.IsNullOrWhiteSpace(setting.TypeName))
                    throw new ConfigurationErrorsException("Invalid empty type name in UmbracoDeploy.Settings.config.");

                // Type.GetType with a name that is not assembly-qualified searches only the
                // calling assembly and mscorlib. Types from other assemblies need an
                // assembly-qualified name.
                Type type;
                // Type.GetType throws for malformed names or assembly load failures, and these are
                // wrapped here. It returns null for a type that is simply not found, which is
                // checked below.
                try
                {
                    // explicitly use Type.GetType(typeName) to ensure we are loading the type from any assembly
                    type = Type.GetType(setting.TypeName);
                }
                catch (Exception e)
                {
                    // The original exception is kept as the inner exception, so the real load
                    // error stays visible.
                    throw new ConfigurationErrorsException("Invalid type name " + setting.TypeName + " in UmbracoDeploy.Settings.config (see inner exception).", e);
                }

                // Covers the null return of Type.GetType for a well-formed name that matches no
                // type.
                if (type == null)
                    throw new ConfigurationErrorsException("Invalid type name " + setting.TypeName + " in UmbracoDeploy.Settings.config (type not found).");

                // Maps the configured alias to the resolved connector type in the value connector
                // collection.
                valueConnectors.Bind(type, setting.Alias);
            }
        }

        /// <summary>
        /// Uses the running Umbraco version. For example, 8.14 falls through and removes
        /// ContentDashboard, while 8.15, 8.20 and 9.0 return early.
        /// </summary>
        private void RemoveDefaultDashboard(Composition composition)
        {
            // Umbraco 8.15 and later have no default Content dashboard to remove.
            var version = UmbracoVersion.SemanticVersion;
            // Major 8 with minor 15 or higher, or any major 9 and above, skips the removal. Every
            // 7.x version, and 8.x below 15, removes the dashboard.
            if ((version.Major == 8 && version.Minor >= 15) || version.Major >= 9)
                return;

            composition.Dashboards().Remove<ContentDashboard>();
        }

        /// <summary>
        /// A null settings object counts as the Default edition for the first block. Each block
        /// adds entries to the static lists on DeployConstants.
        /// </summary>
        private static void RegisterDeployableEntities(IDeploySettings deploySettings)
        {
            Edition edition = deploySettings == null ? Edition.Default : deploySettings.Edition;

            // Both the Default and BackOfficeOnly editions get content, blueprints, media and
            // media files.
            if (edition == Edition.Default || edition == Edition.BackOfficeOnly)
            {
                // Content is the only type here with SupportsCompare. The excluded node id is the
                // string form of the recycle bin id.
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("document", "Content items", new DeployRegisteredEntityTypeDetailOptions()
                {
                    SupportsQueueForTransfer = true,
                    SupportsQueueForTransferOfDescendents = true,
                    SupportsRestore = true,
                    PermittedToRestore = true,
                    SupportsPartialRestore = true,
                    SupportsPartialRestoreFromRoot = true,
                    SupportsCompare = true,
                    ExcludedNodeIds = new List<string> { "-20" } // exclude recycle bin
                }, true, "content"));
                // Blueprints can be queued one at a time but not with their descendants, and they
                // have no partial restore.
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("document-blueprint", "Content blueprints", new DeployRegisteredEntityTypeDetailOptions()
                {
                    SupportsQueueForTransfer = true,
                    SupportsQueueForTransferOfDescendents = false,
                    SupportsRestore = true,
                    PermittedToRestore = true,
                }, true, "contentBlueprints"));
                // Media has the same options as content, apart from compare, and uses its own
                // recycle bin id.
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("media", "Media", new DeployRegisteredEntityTypeDetailOptions()
                {
                    SupportsQueueForTransfer = true,
                    SupportsQueueForTransferOfDescendents = true,
                    SupportsRestore = true,
                    PermittedToRestore = true,
                    SupportsPartialRestore = true,
                    SupportsPartialRestoreFromRoot = true,
                    ExcludedNodeIds = new List<string> { "-21" } // exclude recycle bin
                }, true, "media"));
                // WithName registers media files with no tree alias. The only flag set is
                // PermittedToRestore.
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithName("media-file", "Media files", new DeployRegisteredEntityTypeDetailOptions()
                {
                    PermittedToRestore = true,
                }, true));
            }

            // Dictionary items are added when TransferDictionaryAsContent is set, or whenever the
            // edition is BackOfficeOnly, whatever that setting says.
            if (deploySettings.TransferDictionaryAsContent || edition == Edition.BackOfficeOnly)
            {
                // The extra delegates accept every route path and every node id. Node ids are
                // turned into entity keys by TryGetDictionaryEntityIdFromNodeId.
                DeployConstants.DeployValidEntityTypes.Add(
                    DeployRegisteredEntityTypeDetail.WithTree(
                        "dictionary-item",
                        "Dictionary items",
                        new DeployRegisteredEntityTypeDetailOptions()
                        {
                            SupportsQueueForTransfer = true,
                            SupportsQueueForTransferOfDescendents = true,
                            SupportsRestore = true,
                            PermittedToRestore = true,
                            SupportsPartialRestore = true
                        }, false, "dictionary",
                        routePath => true,
                        nodeId => true,
                        TryGetDictionaryEntityIdFromNodeId));

                // Dictionary items are also added to both restore lists, which the content and
                // media entries above are not.
                DeployConstants.RestoreSelectEntityTypes.Add("dictionary-item");
                DeployConstants.RestoreDeployEntityTypes.Add("dictionary-item");
            }

            // Members are registered when any member operation flag is set, or always in
            // BackOfficeOnly. Each option follows its flag. For example, Transfer alone gives
            // queueing but no restore. With BackOfficeOnly and None, the member type is registered
            // with every support flag false.
            if (deploySettings.AllowMembersDeploymentOperations != MembersDeploymentOperations.None || edition == Edition.BackOfficeOnly)
            {
                var member = DeployRegisteredEntityTypeDetail.WithTree(
                    "member",
                    "Members",
                    new DeployRegisteredEntityTypeDetailOptions()
                    {
                        SupportsQueueForTransfer = deploySettings.AllowMembersDeploymentOperations.HasFlag(MembersDeploymentOperations.Transfer),
                        SupportsQueueForTransferOfDescendents = false,
                        SupportsRestore = deploySettings.AllowMembersDeploymentOperations
                            .HasFlag(MembersDeploymentOperations.Restore),
                        PermittedToRestore = deploySettings.AllowMembersDeploymentOperations
                            .HasFlag(MembersDeploymentOperations.Restore),
                        SupportsPartialRestore = deploySettings.AllowMembersDeploymentOperations
                            .HasFlag(MembersDeploymentOperations.Restore)
                    }, true, "member");

                // Member types act as the grouping entity type for members.
                member.GroupingEntityTypes.Add("member-type");

                // Members are added to the valid entity types and to both restore lists.
                DeployConstants.DeployValidEntityTypes.Add(member);
                DeployConstants.RestoreSelectEntityTypes.Add("member");
                DeployConstants.RestoreDeployEntityTypes.Add("member");

                // Member groups are only reachable inside the members block. Without member
                // registration they are never added, even if TransferMemberGroupsAsContent is set.
                if (deploySettings.TransferMemberGroupsAsContent || edition == Edition.BackOfficeOnly)
                {
                    DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("member-group", "Member groups", new DeployRegisteredEntityTypeDetailOptions()
                    {
                        SupportsQueueForTransfer = true,
                        SupportsRestore = true,
                        PermittedToRestore = true,
                        SupportsPartialRestore = true
                    }, true, "memberGroups"));
                    DeployConstants.RestoreSelectEntityTypes.Add("member-group");
                    DeployConstants.RestoreDeployEntityTypes.Add("member-group");
                }
            }

            // BackOfficeOnly also registers the schema and file entity types. Each one supports
            // queueing for transfer and nothing else.
            if (edition == Edition.BackOfficeOnly)
            {
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("document-type", "Document types", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "documentTypes"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("media-type", "Media types", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "mediaTypes"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("member-type", "Member types", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "memberTypes"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("template", "Templates", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "templates"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("script", "Scripts", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "scripts"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("stylesheet", "Stylesheets", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "stylesheets"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("macro", "Macros", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "macros"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("partial-view-macro", "Partial view macros", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "partialViewMacros"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("partial-view", "Partial views", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "partialViews"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("relation-type", "Relation Types", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "relationTypes"));
                // Blueprints for document types have no tree and use default options.
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithName("document-type-blueprints", "Content blueprints for document types", new DeployRegisteredEntityTypeDetailOptions(), true));
                // All three container types share the tree alias "container". The route path
                // predicate tells them apart by a case-sensitive substring check. For example, a
                // route path containing "documentTypes" matches only the document type container.
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("document-type-container", "Document type container", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "container", routePath => routePath.Contains("documentTypes")));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("media-type-container", "Media type container", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "container", routePath => routePath.Contains("mediaTypes")));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("data-type", "Data types", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "dataTypes"));
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithTree("data-type-container", "Data type container", new DeployRegisteredEntityTypeDetailOptions() { SupportsQueueForTransfer = true }, true, "container", routePath => routePath.Contains("dataTypes")));
                // Template files have no tree and use default options, like the blueprint entry
                // above.
                DeployConstants.DeployValidEntityTypes.Add(DeployRegisteredEntityTypeDetail.WithName("template-file", "Template files", new DeployRegisteredEntityTypeDetailOptions(), true));
            }
        }

        /// <summary>
        /// Nothing here calls this method during composition. It is passed as a delegate and reads
        /// Current.Services when invoked. For example, "1234" is parsed and looked up, while "",
        /// null or "abc" returns false with Guid.Empty.
        /// </summary>
        private static bool TryGetDictionaryEntityIdFromNodeId(string nodeId, out Guid entityId)
        {
            int id;
            // Only integer node ids are accepted. Anything that int.TryParse rejects ends the
            // lookup before the service is touched.
            if (string.IsNullOrEmpty(nodeId) || int.TryParse(nodeId, out id) == false)
            {
                entityId = Guid.Empty;
                return false;
            }

            // Resolves the localization service through the static Current accessor, so the
            // container must be built by the time this runs.
            var item = Current.Services.LocalizationService.GetDictionaryItemById(id);
            // An id with no matching dictionary item also returns false, with Guid.Empty.
            if (item == null)
            {
                entityId = Guid.Empty;
                return false;
            }

            // The dictionary item's Key is its Guid identity, returned as the entity id.
            entityId = item.Key;
            return true;
        }
    }
}
