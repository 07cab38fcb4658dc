/*
 * Keeps Deploy's on-disk copies of Umbraco Forms entities in step with the database. At startup,
 * unless the Deploy settings say forms travel as content, it registers four Forms entity types
 * with the disk entity service and subscribes to created, saved and deleted events on forms,
 * workflows, prevalue sources, data sources and folders. Each handler turns the changed entity
 * into an artifact through the connector that the service connector factory returns for its UDI
 * entity type. It then writes that artifact to disk or deletes it. Workflow changes are written as
 * their parent form's artifact, since a workflow is not registered as a disk entity of its own.
 */
namespace Umbraco.Deploy.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Umbraco.Core;
    using Umbraco.Core.Composing;
    using Umbraco.Core.Configuration;
    using Umbraco.Core.Deploy;
    using Umbraco.Deploy.Connectors;
    using Umbraco.Deploy.Connectors.ServiceConnectors;
    using Umbraco.Deploy.Configuration;
    using Umbraco.Deploy.Core;
    using Umbraco.Deploy.Disk;
    using Umbraco.Deploy.Extensions;
    using Umbraco.Forms.Core;
    using Umbraco.Forms.Core.Interfaces;
    using Umbraco.Forms.Core.Services;

    /// <summary>
    /// Components run inside Umbraco's composition pipeline; Initialize is the only place where
    /// registrations and subscriptions happen, so nothing here is active until it has run.
    /// </summary>
    public class FormsDiskServiceDbComponent : IComponent
    {
        private readonly IDataSourceService _dataSourceService;
        private readonly Configs _configs;
        private readonly IDiskEntityService _diskEntityService;
        private readonly IFormService _formService;
        private readonly IPrevalueSourceService _prevalueSourceService;
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly IWorkflowServices _workflowServices;

        public FormsDiskServiceDbComponent(
            IDiskEntityService diskEntityService,
            IServiceConnectorFactory serviceConnectorFactory,
            IFormService formService,
            IPrevalueSourceService prevalueSourceService,
            IDataSourceService dataSourceService,
            IWorkflowServices workflowServices,
            Configs configs)
        {
            _diskEntityService = diskEntityService;
            _serviceConnectorFactory = serviceConnectorFactory;
            _formService = formService;
            _prevalueSourceService = prevalueSourceService;
            _dataSourceService = dataSourceService;
            _workflowServices = workflowServices;
            _configs = configs;
        }

        public void Initialize()
        {
            // When forms are transferred as content, the method returns before registering
            // anything, so no disk entity types are added and no handlers are attached for the
            // life of the application.
            if (_configs.DeploySettings().TransferFormsAsContent)
            {
                return;
            }

            this.InitializeFormsDiskRefreshers();
        }

        /// <summary>
        /// Handlers attached in Initialize are not detached here, so they stay subscribed until the
        /// process ends.
        /// </summary>
        public void Terminate()
        {
        }

        private void InitializeFormsDiskRefreshers()
        {
            // Each registration pairs an entity type key and display label with a factory that
            // lists installed entities as UDI, name and entity. The factory is a lambda, so the
            // listing is read from the service each time it is invoked, not once at startup.
            _diskEntityService.RegisterDiskEntityType(
                "forms-form",
                "Forms",
                true,
                () => _formService.GetViaVersionCompatiblity()
                    .Select(x => new DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail(x.GetUdi(), x.Name, x)));

            _diskEntityService.RegisterDiskEntityType(
                "forms-datasource",
                "Form datasources",
                true,
                () => _dataSourceService.GetViaVersionCompatiblity()
                    .Select(x => new DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail(x.GetUdi(), x.GetName(), x)));

            _diskEntityService.RegisterDiskEntityType(
                "forms-prevalue",
                "Form prevalue sources",
                true,
                () => _prevalueSourceService.GetViaVersionCompatiblity()
                    .Select(x => new DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail(x.GetUdi(), x.GetName(), x)));

            // Folders go through the compatibility helper for listing, UDI and name alike, rather
            // than through an injected service like the other three types.
            _diskEntityService.RegisterDiskEntityType(
                "forms-folder",
                "Form folders",
                false,
                () => UmbracoFormsCompatibility.GetFolders()
                    .Select(x => new DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail(UmbracoFormsCompatibility.GetFolderUdi(x), UmbracoFormsCompatibility.GetFolderName(x), x)));

            // Created and Saved share one handler per service, because both cases rewrite the
            // entity's current state to disk.
            _formService.AddCreatedEventHandler(this.FormService_OnCreatedAndSaved);
            _formService.AddSavedEventHandler(this.FormService_OnCreatedAndSaved);
            _formService.AddDeletedEventHandler(this.FormService_OnDeleted);

            // Workflow events are wired through the compatibility helper with the workflow
            // services instance, rather than by calling methods on the service directly.
            UmbracoFormsCompatibility.AddCreatedEventHandler(_workflowServices, this.WorkflowService_OnCreatedAndSaved);
            UmbracoFormsCompatibility.AddSavedEventHandler(_workflowServices, this.WorkflowService_OnCreatedAndSaved);
            UmbracoFormsCompatibility.AddDeletedEventHandler(_workflowServices, this.WorkflowService_OnDeleted);

            _prevalueSourceService.AddCreatedEventHandler(this.PrevalueSourceService_OnCreatedAndSaved);
            _prevalueSourceService.AddSavedEventHandler(this.PrevalueSourceService_OnCreatedAndSaved);
            _prevalueSourceService.AddDeletedEventHandler(this.PrevalueSourceService_OnDeleted);

            _dataSourceService.AddCreatedEventHandler(this.DataSourceService_OnCreatedAndSaved);
            _dataSourceService.AddSavedEventHandler(this.DataSourceService_OnCreatedAndSaved);
            _dataSourceService.AddDeletedEventHandler(this.DataSourceService_Deleted);

            // Handlers are passed by name rather than as delegates, mapped from event name to
            // factory method; nameof keeps these strings in step with the generic factory methods
            // below if they are renamed.
            UmbracoFormsCompatibility.AddFolderEventHandlersForDiskService(this, new Dictionary<string, string>
            {
                { "Created", nameof(this.CreateFolderCreatedOrSavedAction) },
                { "Saved", nameof(this.CreateFolderCreatedOrSavedAction) },
                { "Deleted", nameof(this.CreateFolderDeletedAction) },
            });
        }

        private List<IArtifact> GetFormArtifactFromEvent(FormEventArgs e)
        {
            // A new cache is created for every event, so nothing resolved during one event is
            // reused by the next.
            var cache = new DictionaryCache();

            var formUdi = e.Form.GetUdi();

            var formArtifact =
                _serviceConnectorFactory
                    .GetConnector(formUdi.EntityType)
                    .GetArtifact(e.Form, cache);

            return new List<IArtifact> { formArtifact };
        }

        private List<IArtifact> GetFormArtifactFromWorkflowEvent(WorkflowEventArgs e)
        {
            var cache = new DictionaryCache();

            // Only the form's Guid is on the workflow, so a form UDI is built from it and the
            // connector resolves the form by UDI instead of being handed the entity. For a
            // workflow whose Form is some Guid g, the artifact requested is that of forms-form/g.
            var formUdi = new GuidUdi("forms-form", e.Workflow.Form);

            var formArtifact =
                _serviceConnectorFactory
                    .GetConnector(formUdi.EntityType)
                    .GetArtifact(formUdi, cache);

            return new List<IArtifact> { formArtifact };
        }

        private List<IArtifact> GetPreValueArtifactFromEvent(FieldPreValueSourceEventArgs e)
        {
            var cache = new DictionaryCache();

            var preValueSourceUdi = e.FieldPreValueSource.GetUdi();

            var preValueSourceArtifact =
                _serviceConnectorFactory
                    .GetConnector(preValueSourceUdi.EntityType)
                    .GetArtifact(e.FieldPreValueSource, cache);

            return new List<IArtifact> { preValueSourceArtifact };
        }

        private List<IArtifact> GetDataSourceArtifactFromEvent(FormDataSourceEventArgs e)
        {
            var cache = new DictionaryCache();

            // The cast to IFormDataSource picks the GetUdi overload for that interface; the uncast
            // object is still what goes to GetArtifact.
            var dataSourceUdi = ((IFormDataSource)e.FormDataSource).GetUdi();

            var dataSourceArtifact =
                _serviceConnectorFactory
                    .GetConnector(dataSourceUdi.EntityType)
                    .GetArtifact(e.FormDataSource, cache);

            return new List<IArtifact> { dataSourceArtifact };
        }

        private List<IArtifact> GetFolderArtifactsFromEvent(object e)
        {
            var cache = new DictionaryCache();

            // The helper fills both the folder and its UDI from the untyped event object; the
            // UDI's entity type then selects the connector.
            UmbracoFormsCompatibility.GetFolderFromEvent(e, out var folder, out var folderUdi);

            var folderArtifact =
                _serviceConnectorFactory
                    .GetConnector(folderUdi.EntityType)
                    .GetArtifact(folder, cache);

            return new List<IArtifact> { folderArtifact };
        }

        /// <summary>
        /// The whole current form is serialized through its connector and written, replacing any
        /// earlier file for that form.
        /// </summary>
        private void FormService_OnCreatedAndSaved(object sender, FormEventArgs e)
        {
            var artifacts = this.GetFormArtifactFromEvent(e);

            _diskEntityService.WriteArtifacts(artifacts);
        }

        /// <summary>
        /// The artifact is built from the form still carried by the event, so the disk service can
        /// identify which file to remove.
        /// </summary>
        private void FormService_OnDeleted(object sender, FormEventArgs e)
        {
            var artifacts = this.GetFormArtifactFromEvent(e);

            _diskEntityService.DeleteArtifacts(artifacts);
        }

        private void WorkflowService_OnCreatedAndSaved(object sender, WorkflowEventArgs e)
        {
            var artifacts = this.GetFormArtifactFromWorkflowEvent(e);

            // If the connector returns null for the form UDI, the single-element list holds null
            // and nothing is written.
            if (artifacts.Contains(null))
            {
                return;
            }

            _diskEntityService.WriteArtifacts(artifacts);
        }

        /// <summary>
        /// Removing a workflow changes its form, so the form artifact is rewritten rather than
        /// deleted; the same null check skips forms the connector cannot resolve.
        /// </summary>
        private void WorkflowService_OnDeleted(object sender, WorkflowEventArgs e)
        {
            var artifacts = this.GetFormArtifactFromWorkflowEvent(e);
            if (artifacts.Contains(null))
            {
                return;
            }

            _diskEntityService.WriteArtifacts(artifacts);
        }

        private void PrevalueSourceService_OnCreatedAndSaved(object sender, FieldPreValueSourceEventArgs e)
        {
            var artifacts = this.GetPreValueArtifactFromEvent(e);

            _diskEntityService.WriteArtifacts(artifacts);
        }

        private void PrevalueSourceService_OnDeleted(object sender, FieldPreValueSourceEventArgs e)
        {
            var artifacts = this.GetPreValueArtifactFromEvent(e);

            _diskEntityService.DeleteArtifacts(artifacts);
        }

        private void DataSourceService_OnCreatedAndSaved(object sender, FormDataSourceEventArgs e)
        {
            var artifacts = this.GetDataSourceArtifactFromEvent(e);

            _diskEntityService.WriteArtifacts(artifacts);
        }

        private void DataSourceService_Deleted(object sender, FormDataSourceEventArgs e)
        {
            var artifacts = this.GetDataSourceArtifactFromEvent(e);

            _diskEntityService.DeleteArtifacts(artifacts);
        }

        /// <summary>
        /// T is supplied when the compatibility helper invokes this by name, so the returned action
        /// matches whatever argument type the folder events use; the sender is ignored and only the
        /// event object is passed on.
        /// </summary>
        private Action<object, T> CreateFolderCreatedOrSavedAction<T>()
        {
            return (o, e) => _diskEntityService.WriteArtifacts(this.GetFolderArtifactsFromEvent(e));
        }

        /// <summary>
        /// This mirrors the created-or-saved factory, but it removes the folder's artifact from
        /// disk instead of writing it.
        /// </summary>
        private Action<object, T> CreateFolderDeletedAction<T>()
        {
            return (o, e) => _diskEntityService.DeleteArtifacts(this.GetFolderArtifactsFromEvent(e));
        }
    }
}
