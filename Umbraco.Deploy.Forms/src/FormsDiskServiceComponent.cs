/*
 * Keeps on-disk Deploy artifacts in step with Umbraco Forms storage when Forms are not transferred
 * as content. On initialization it registers forms, data sources and prevalue sources as disk
 * entity types, each with a delegate that lists the installed items. It also subscribes to the
 * Created, Saved and Deleted events of the four storages. Each handler turns the event's entity
 * into one artifact through the service connector for its entity type, using a fresh cache, then
 * writes or deletes it through the disk entity service. Workflow events rewrite their parent
 * form's artifact instead of one of their own.
 */
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Configuration;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Disk;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Data.Storage;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Data.Storage;

namespace Umbraco.Deploy.Forms
{
    public class FormsDiskServiceComponent : IComponent
    {
        private readonly IDiskEntityService _diskEntityService;
        /// <summary>
        /// Supplies the connector that turns an entity or a Udi into an artifact, looked up by
        /// entity type string.
        /// </summary>
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly IFormStorage _formStorage;
        private readonly IDataSourceStorage _dataSourceStorage;
        private readonly IPrevalueSourceStorage _prevalueSourceStorage;
        private readonly IWorkflowStorage _workflowStorage;
        /// <summary>
        /// Read in Initialize, where its TransferFormsAsContent flag decides whether any disk
        /// syncing is set up.
        /// </summary>
        private readonly IDeploySettings _deploySettings;

        public FormsDiskServiceComponent(IDiskEntityService diskEntityService,
            IServiceConnectorFactory serviceConnectorFactory, IFormStorage formStorage, IWorkflowStorage workflowStorage,
            IPrevalueSourceStorage prevalueSourceStorage, IDataSourceStorage dataSourceStorage,
            IDeploySettings deploySettings)
        {
            _diskEntityService = diskEntityService;
            _serviceConnectorFactory = serviceConnectorFactory;
            _formStorage = formStorage;
            _dataSourceStorage = dataSourceStorage;
            _prevalueSourceStorage = prevalueSourceStorage;
            _workflowStorage = workflowStorage;
            _deploySettings = deploySettings;
        }
        public void Initialize()
        {
            // When Forms travel as content, nothing is registered or subscribed, so Forms storage
            // changes leave the disk untouched.
            if (_deploySettings.TransferFormsAsContent == false)
            {
                InitializeFormsDiskRefreshers();
            }
        }

        public void Terminate()
        {
        }

        private void InitializeFormsDiskRefreshers()
        {
            // The listing delegates are not invoked here; each call from the disk entity service
            // reads storage anew, and Select keeps the projection lazy.
            _diskEntityService.RegisterDiskEntityType("forms-form", "Forms", true, 
                () => _formStorage.GetAll().Select(x => new DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail(x.GetUdi(), x.Name, x)));
            _diskEntityService.RegisterDiskEntityType("forms-datasource", "Form datasources", true, 
                () => _dataSourceStorage.GetAll().Select(x => new DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail(x.GetUdi(), x.GetName(), x)));
            _diskEntityService.RegisterDiskEntityType("forms-prevalue", "Form prevalue sources", true, 
                () => _prevalueSourceStorage.GetAll().Select(x => new DeployDiskRegisteredEntityTypeDetail.InstalledEntityDetail(x.GetUdi(), x.GetName(), x)));

            // Created and Saved share one handler because both just rewrite the artifact, while
            // Deleted removes it.
            _formStorage.Created += FormStorageOnCreatedAndSaved;
            _formStorage.Saved += FormStorageOnCreatedAndSaved;
            _formStorage.Deleted += FormStorage_Deleted;

            // No disk entity type is registered for workflows; their handlers act on the owning
            // form's artifact.
            _workflowStorage.Created += WorkflowStorage_OnCreatedAndSaved;
            _workflowStorage.Saved += WorkflowStorage_OnCreatedAndSaved;
            _workflowStorage.Deleted += WorkflowStorage_Deleted;

            _prevalueSourceStorage.Created += PrevalueSourceStorage_OnCreatedAndSaved;
            _prevalueSourceStorage.Saved += PrevalueSourceStorage_OnCreatedAndSaved;
            _prevalueSourceStorage.Deleted += PrevalueSourceStorage_Deleted;

            _dataSourceStorage.Created += DataSourceStorage_OnCreatedAndSaved;
            _dataSourceStorage.Saved += DataSourceStorage_OnCreatedAndSaved;
            _dataSourceStorage.Deleted += DataSourceStorage_Deleted;
        }

        private List<IArtifact> GetFormArtifactFromEvent(FormEventArgs e)
        {
            // A new cache per call, so lookups are not shared between events.
            var cache = new DictionaryCache();
            var udi = e.Form.GetUdi();
            // The connector is chosen by the form Udi's entity type and builds the artifact from
            // the form instance carried by the event.
            var artifact = _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(e.Form, cache);
            return new List<IArtifact> { artifact };
        }
        
        private List<IArtifact> GetFormArtifactFromWorkflowEvent(WorkflowEventArgs e)
        {
            var cache = new DictionaryCache();
            // Workflow.Form holds the parent form's Guid; the artifact is requested by Udi, so the
            // connector reads the form itself rather than taking an instance from the event.
            var udi = new GuidUdi("forms-form", e.Workflow.Form);
            var artifact = _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(udi, cache);
            return new List<IArtifact> { artifact };
        }

        private List<IArtifact> GetPreValueArtifactFromEvent(FieldPreValueSourceEventArgs e)
        {
            var cache = new DictionaryCache();
            var udi = e.FieldPreValueSource.GetUdi();
            var artifact = _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(e.FieldPreValueSource, cache);
            return new List<IArtifact> { artifact };
        }
        
        private List<IArtifact> GetDataSourceArtifactFromEvent(FormDataSourceEventArgs e)
        {
            var cache = new DictionaryCache();
            var udi = e.FormDataSource.GetUdi();
            var artifact = _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(e.FormDataSource, cache);
            return new List<IArtifact> { artifact };
        }
        
        private void FormStorageOnCreatedAndSaved(object sender, FormEventArgs e)
        {
            var artifacts = GetFormArtifactFromEvent(e);
            _diskEntityService.WriteArtifacts(artifacts);
        }

        private void FormStorage_Deleted(object sender, FormEventArgs e)
        {
            var artifacts = GetFormArtifactFromEvent(e);
            // Deletion still builds a full artifact from the event's entity, because
            // DeleteArtifacts takes artifacts rather than bare Udis.
            _diskEntityService.DeleteArtifacts(artifacts);
        }

        private void WorkflowStorage_OnCreatedAndSaved(object sender, WorkflowEventArgs e)
        {
            var artifacts = GetFormArtifactFromWorkflowEvent(e);
            // The connector returned no artifact for the parent form, so writing is skipped rather
            // than passing a null entry on.
            if (artifacts.Contains(null))
            {
                return;
            }
            // Workflows are stored on the form, so we need to save the form artifact
            _diskEntityService.WriteArtifacts(artifacts);
        }
        
        private void WorkflowStorage_Deleted(object sender, WorkflowEventArgs e)
        {
            // This path skips writing when the parent form cannot be resolved, like the create and save handler.
            var artifacts = GetFormArtifactFromWorkflowEvent(e);
            if (artifacts.Contains(null))
            {
                return;
            }
            // Workflows are stored on the form, so we need to save the form artifact
            _diskEntityService.WriteArtifacts(artifacts);
        }
        
        /// <summary>
        /// Prevalue sources have their own disk entity type, so they are written directly, unlike
        /// workflows.
        /// </summary>
        private void PrevalueSourceStorage_OnCreatedAndSaved(object sender, FieldPreValueSourceEventArgs e)
        {
            var artifacts = GetPreValueArtifactFromEvent(e);
            _diskEntityService.WriteArtifacts(artifacts);
        }

        private void PrevalueSourceStorage_Deleted(object sender, FieldPreValueSourceEventArgs e)
        {
            // The artifact comes from the source held in the event args and is then removed from
            // disk.
            var artifacts = GetPreValueArtifactFromEvent(e);
            _diskEntityService.DeleteArtifacts(artifacts);
        }

        private void DataSourceStorage_OnCreatedAndSaved(object sender, FormDataSourceEventArgs e)
        {
            var artifacts = GetDataSourceArtifactFromEvent(e);
            _diskEntityService.WriteArtifacts(artifacts);
        }

        /// <summary>
        /// Mirrors the form and prevalue delete handlers: the artifact built from the event's data
        /// source is removed from disk.
        /// </summary>
        private void DataSourceStorage_Deleted(object sender, FormDataSourceEventArgs e)
        {
            var artifacts = GetDataSourceArtifactFromEvent(e);
            _diskEntityService.DeleteArtifacts(artifacts);
        }
    }
}
