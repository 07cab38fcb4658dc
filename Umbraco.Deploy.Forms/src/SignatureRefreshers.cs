/*
 * Keeps deploy signatures of Umbraco Forms entities in step with their storage: once the deploy
 * component has started, each create or save of a form, workflow, prevalue source or data source
 * sets a signature from the entity's current artifact, and each delete clears it by the entity's
 * UDI. The same twelve actions are wired twice: as direct subscriptions to the storage events, and
 * registered by name with the signature service, where they act on the refresher passed in rather
 * than on the global service. Unlike the disk writer, this runs whatever the transfer-as-content
 * setting is.
 */
using Umbraco.Core;
using Umbraco.Core.Models.EntityBase;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Core.Deploy;
using Umbraco.Forms.Data.Storage;

namespace Umbraco.Deploy.Forms
{
    /// <summary>
    /// Has no fields; all its work happens inside the Started callback attached at startup.
    /// </summary>
    public class SignatureRefreshers : ApplicationEventHandler
    {

        protected override void ApplicationStarting(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            // Deferred to Started so SignatureService exists before any storage event can reach
            // it; if Started is never raised, nothing is attached.
            DeployComponent.Started += (deploySender, deployArgs) =>
            {
                // Created and Saved share the same body, so the signature reflects the artifact
                // after the change, whether the form is new or updated.
                FormStorage.Created += (sender, args) =>
                {
                    DeployComponent.SignatureService.SetSignature(
                        args.Form.GetArtifact());
                };

                FormStorage.Saved += (sender, args) =>
                {
                    DeployComponent.SignatureService.SetSignature(
                        args.Form.GetArtifact());
                };

                FormStorage.Deleted += (sender, args) =>
                {
                    // Clearing needs only the UDI, taken from the form object the event args still
                    // carry.
                    DeployComponent.SignatureService.ClearSignature(
                        args.Form.GetUdi());
                };

                // Unlike the disk writer, which folds workflows into their parent form, signatures
                // are kept per workflow using the workflow's own artifact.
                WorkflowStorage.Created += (sender, args) =>
                {
                    DeployComponent.SignatureService.SetSignature(
                        args.Workflow.GetArtifact());

                };

                WorkflowStorage.Saved += (sender, args) =>
                {
                    DeployComponent.SignatureService.SetSignature(
                        args.Workflow.GetArtifact());
                };

                WorkflowStorage.Deleted += (sender, args) =>
                {
                    // Uses the workflow's own UDI, so clearing does not depend on the parent form
                    // still being found.
                    DeployComponent.SignatureService.ClearSignature(
                        args.Workflow.GetUdi());
                };

                // Prevalue sources follow the form pattern: set on create and save, clear by UDI
                // on delete.
                PrevalueSourceStorage.Created += (sender, args) =>
                {
                    DeployComponent.SignatureService.SetSignature(
                        args.FieldPreValueSource.GetArtifact());
                };

                PrevalueSourceStorage.Saved += (sender, args) =>
                {
                    DeployComponent.SignatureService.SetSignature(
                        args.FieldPreValueSource.GetArtifact());
                };

                PrevalueSourceStorage.Deleted += (sender, args) =>
                {
                    DeployComponent.SignatureService.ClearSignature(
                        args.FieldPreValueSource.GetUdi());
                };

                // Data sources follow the same set-on-create-and-save, clear-on-delete pattern.
                DataSourceStorage.Created += (sender, args) =>
                {
                    DeployComponent.SignatureService.SetSignature(
                        args.FormDataSource.GetArtifact());
                };

                DataSourceStorage.Saved += (sender, args) =>
                {
                    DeployComponent.SignatureService.SetSignature(
                        args.FormDataSource.GetArtifact());
                };

                DataSourceStorage.Deleted += (sender, args) =>
                {
                    DeployComponent.SignatureService.ClearSignature(
                        args.FormDataSource.GetUdi());
                };

                //-----------------------------------------------------------------------
                // Form Events
                //-----------------------------------------------------------------------

                // attached to the form storage (created, saved, deleted).
                DeployComponent.SignatureService.RegisterHandler<FormStorage, FormEventArgs>(
                    "FormCreated",(refresher, args) =>
                    {
                        // Keyed by the name string FormCreated; it signs through the refresher
                        // argument rather than DeployComponent.SignatureService, so the signature
                        // goes to whichever refresher the service passes in.
                        refresher.SetSignature(args.Form.GetArtifact());
                    });

                DeployComponent.SignatureService.RegisterHandler<FormStorage, FormEventArgs>(
                    "FormSaved", (refresher, args) =>
                    {
                        // Same body as FormCreated; create and save are handled identically here
                        // too.
                        refresher.SetSignature(args.Form.GetArtifact());
                    });

                DeployComponent.SignatureService.RegisterHandler<FormStorage, FormEventArgs>(
                    "FormDeleted", (refresher, args) =>
                    {
                        // Clears by UDI alone, matching the direct Deleted subscription above.
                        refresher.ClearSignature(args.Form.GetUdi());
                    });

                //-----------------------------------------------------------------------
                // Workflow Events
                //-----------------------------------------------------------------------

                DeployComponent.SignatureService.RegisterHandler<WorkflowStorage, WorkflowEventArgs>(
                    "WorkflowCreated", (refresher, args) =>
                    {
                        // Named workflow handlers sign the workflow itself, matching the direct
                        // subscriptions rather than the disk writer's parent-form mapping.
                        refresher.SetSignature(args.Workflow.GetArtifact());
                    });

                DeployComponent.SignatureService.RegisterHandler<WorkflowStorage, WorkflowEventArgs>(
                    "WorkflowSaved", (refresher, args) =>
                    {
                        refresher.SetSignature(args.Workflow.GetArtifact());
                    });

                DeployComponent.SignatureService.RegisterHandler<WorkflowStorage, WorkflowEventArgs>(
                    "WorkflowDeleted", (refresher, args) =>
                    {
                        // Clears by the workflow's own UDI, as the direct Deleted subscription
                        // does.
                        refresher.ClearSignature(args.Workflow.GetUdi());
                    });

                //-----------------------------------------------------------------------
                // Prevalue Source Events
                //-----------------------------------------------------------------------


                DeployComponent.SignatureService.RegisterHandler<PrevalueSourceStorage, FieldPreValueSourceEventArgs>(
                    "PreValueSourceCreated",(refresher, args) =>
                    {
                        refresher.SetSignature(args.FieldPreValueSource.GetArtifact());
                    });


                DeployComponent.SignatureService.RegisterHandler<PrevalueSourceStorage, FieldPreValueSourceEventArgs>(
                    "PreValueSourceSaved", (refresher, args) =>
                    {
                        // Create and save again share one body, so a saved prevalue source is
                        // re-signed from its current artifact.
                        refresher.SetSignature(args.FieldPreValueSource.GetArtifact());
                    });


                DeployComponent.SignatureService.RegisterHandler<PrevalueSourceStorage, FieldPreValueSourceEventArgs>(
                    "PreValueSourceDeleted", (refresher, args) =>
                    {
                        // Clears by the prevalue source's UDI, as the direct Deleted subscription
                        // does.
                        refresher.ClearSignature(args.FieldPreValueSource.GetUdi());
                    });

                //-----------------------------------------------------------------------
                // Datasource events
                //-----------------------------------------------------------------------

                DeployComponent.SignatureService.RegisterHandler<DataSourceStorage, FormDataSourceEventArgs>(
                    "DataSourceCreated", (refresher, args) =>
                    {
                        // Data source handlers complete the twelve named registrations, with
                        // create and save sharing one body.
                        refresher.SetSignature(args.FormDataSource.GetArtifact());
                    });


                DeployComponent.SignatureService.RegisterHandler<DataSourceStorage, FormDataSourceEventArgs>(
                    "DataSourceSaved", (refresher, args) =>
                    {
                        refresher.SetSignature(args.FormDataSource.GetArtifact());
                    });


                DeployComponent.SignatureService.RegisterHandler<DataSourceStorage, FormDataSourceEventArgs>(
                    "DataSourceDeleted", (refresher, args) =>
                    {
                        // Last registration; all twelve names and all twelve direct subscriptions
                        // are set up together within this single Started callback.
                        refresher.ClearSignature(args.FormDataSource.GetUdi());
                    });

            };
        }
    }
}
