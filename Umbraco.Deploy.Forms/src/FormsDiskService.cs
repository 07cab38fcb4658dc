/*
 * Mirrors Umbraco Forms entities to deploy files on disk: when a form, workflow, prevalue source
 * or data source is created, saved or deleted, the matching artifact is built through its service
 * connector and written or removed through the deploy disk entity service. Nothing is wired when
 * forms are set to transfer as content. Otherwise the storage handlers are attached only once the
 * deploy component raises Started, so the disk and connector services exist before any storage
 * event reaches them. Workflows get no disk type of their own; their events rewrite the parent
 * form's artifact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Configuration;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Configuration;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Data.Storage;

namespace Umbraco.Deploy.Forms
{
    /// <summary>
    /// Runs at application start and holds no fields, relying only on the static DeployComponent
    /// services.
    /// </summary>
    public class FormsDiskService : ApplicationEventHandler
    {
        /// <summary>
        /// The setting is read once here, so a later change takes effect only at the next startup:
        /// the handlers are either never attached or stay attached.
        /// </summary>
        protected override void ApplicationStarting(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {

            // bypass if set to transfer as content
            if (UmbracoConfig.For.DeploySettings().TransferFormsAsContent)
                return;

            // do not register the disk refreshers until the deploy component has started

            DeployComponent.Started += (sender, args) => InitializeFormsDiskRefreshers();
        }

        /// <summary>
        /// Registers the three entity types that get their own files, then ties Created and Saved
        /// of each storage to one shared write handler and Deleted to a removal handler, which for
        /// workflows is also a write.
        /// </summary>
        private void InitializeFormsDiskRefreshers()
        {
            DeployComponent.DiskEntityService.RegisterDiskEntityType("forms-form");
            DeployComponent.DiskEntityService.RegisterDiskEntityType("forms-datasource");
            DeployComponent.DiskEntityService.RegisterDiskEntityType("forms-prevalue");

            FormStorage.Created += FormStorageOnCreatedAndSaved;
            FormStorage.Saved += FormStorageOnCreatedAndSaved;
            FormStorage.Deleted += FormStorage_Deleted;

            // Workflow events are subscribed even though no workflow disk type is registered,
            // because their handlers act on the parent form's artifact.
            WorkflowStorage.Created += WorkflowStorage_OnCreatedAndSaved;
            WorkflowStorage.Saved += WorkflowStorage_OnCreatedAndSaved;
            WorkflowStorage.Deleted += WorkflowStorage_Deleted;



            PrevalueSourceStorage.Created += PrevalueSourceStorage_OnCreatedAndSaved;
            PrevalueSourceStorage.Saved += PrevalueSourceStorage_OnCreatedAndSaved;
            PrevalueSourceStorage.Deleted += PrevalueSourceStorage_Deleted;

            DataSourceStorage.Created += DataSourceStorage_OnCreatedAndSaved;
            DataSourceStorage.Saved += DataSourceStorage_OnCreatedAndSaved;
            DataSourceStorage.Deleted += DataSourceStorage_Deleted;
        }

        /// <summary>
        /// Passes the form object from the event straight to the connector chosen by its UDI's
        /// entity type, and wraps the result in a one-item list because the disk service takes
        /// collections.
        /// </summary>
        private List<IArtifact> GetFormArtifactFromEvent(FormEventArgs e)
        {
            var formUdi = e.Form.GetUdi();
            var artifact = DeployComponent.ServiceConnectorFactory.GetConnector(formUdi.EntityType).GetArtifact(e.Form);
            return new List<IArtifact>{artifact};
        }

        /// <summary>
        /// A workflow carries only its form's Guid, so a forms-form UDI is built from it and the
        /// connector resolves the artifact by UDI rather than from an object; the returned list can
        /// then hold null, which the workflow handlers check for.
        /// </summary>
        private List<IArtifact> GetFormArtifactFromWorkflowEvent(WorkflowEventArgs e)
        {
            var formUdi = new GuidUdi("forms-form", e.Workflow.Form);
            var artifact = DeployComponent.ServiceConnectorFactory.GetConnector(formUdi.EntityType).GetArtifact(formUdi);
            return new List<IArtifact> { artifact };
        }

        /// <summary>
        /// Same pattern as for forms: the entity's own UDI picks the connector, and the artifact is
        /// built from the event's object, not looked up.
        /// </summary>
        private List<IArtifact> GetPreValueArtifactFromEvent(FieldPreValueSourceEventArgs e)
        {
            var artifactUdi = e.FieldPreValueSource.GetUdi();
            var entityType = artifactUdi.EntityType;
            var connector = DeployComponent.ServiceConnectorFactory.GetConnector(entityType);
            var artifact = connector.GetArtifact(e.FieldPreValueSource);
            return new List<IArtifact> {artifact};
        }

        /// <summary>
        /// Identical to the prevalue version but for data sources, using the data source's own UDI
        /// to choose the connector.
        /// </summary>
        private List<IArtifact> GetDataSourceArtifactFromEvent(FormDataSourceEventArgs e)
        {
            var artifactUdi = e.FormDataSource.GetUdi();
            var entityType = artifactUdi.EntityType;
            var connector = DeployComponent.ServiceConnectorFactory.GetConnector(entityType);
            var artifact = connector.GetArtifact(e.FormDataSource);
            return new List<IArtifact> { artifact };
        }

        /// <summary>
        /// Shared by Created and Saved, so both write the artifact as the form stands after the
        /// change.
        /// </summary>
        private void FormStorageOnCreatedAndSaved(object sender, FormEventArgs e)
        {
            var artifact = GetFormArtifactFromEvent(e);
            DeployComponent.DiskEntityService.WriteArtifacts(artifact);
        }

        private void FormStorage_Deleted(object sender, FormEventArgs e)
        {
            var artifact = GetFormArtifactFromEvent(e);
            DeployComponent.DiskEntityService.DeleteArtifacts(artifact);
        }

        private void WorkflowStorage_OnCreatedAndSaved(object sender, WorkflowEventArgs e)
        {
            var artifact = GetFormArtifactFromWorkflowEvent(e);
            // because Forms is not very rigorous about raising events, we're sometimes getting
            // workflows without forms - better forget about the event entirely
            if (artifact.Contains(null)) return;

            DeployComponent.DiskEntityService.WriteArtifacts(artifact);
        }

        /// <summary>
        /// Deleting a workflow rewrites the file of its parent form, not a separate workflow
        /// file. As for saves, the event is ignored when the parent form cannot be found.
        /// </summary>
        private void WorkflowStorage_Deleted(object sender, WorkflowEventArgs e)
        {
            var artifact = GetFormArtifactFromWorkflowEvent(e);
            if (artifact.Contains(null)) return;

            DeployComponent.DiskEntityService.WriteArtifacts(artifact);
        }

        private void PrevalueSourceStorage_OnCreatedAndSaved(object sender, FieldPreValueSourceEventArgs e)
        {
            var artifacts = GetPreValueArtifactFromEvent(e);
            DeployComponent.DiskEntityService.WriteArtifacts(artifacts);
        }

        /// <summary>
        /// Removal uses an artifact built from the prevalue source still carried by the event args.
        /// </summary>
        private void PrevalueSourceStorage_Deleted(object sender, FieldPreValueSourceEventArgs e)
        {
            var artifact = GetPreValueArtifactFromEvent(e);
            DeployComponent.DiskEntityService.DeleteArtifacts(artifact);
        }

        private void DataSourceStorage_OnCreatedAndSaved(object sender, FormDataSourceEventArgs e)
        {
            var artifact = GetDataSourceArtifactFromEvent(e);
            DeployComponent.DiskEntityService.WriteArtifacts(artifact);
        }

        private void DataSourceStorage_Deleted(object sender, FormDataSourceEventArgs e)
        {
            var artifact = GetDataSourceArtifactFromEvent(e);
            DeployComponent.DiskEntityService.DeleteArtifacts(artifact);
        }
    }
}
