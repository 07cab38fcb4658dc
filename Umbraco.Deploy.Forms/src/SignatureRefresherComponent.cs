/*
 * Keeps deploy signatures in step with changes to Umbraco Forms entities. The composer appends one
 * of two components depending on whether forms are stored in the database;
 * SignatureRefresherComponent is the one used when they are not. On Initialize, the component
 * hooks the Created, Saved and Deleted events of the form, workflow, prevalue source and data
 * source storages, and registers matching named handlers with the signature service. The handlers
 * build the entity's deploy artifact through the service connector for its entity type and set its
 * signature, or clear the signature by UDI on delete. Workflow changes, deletes included, re-sign
 * the form that owns the workflow instead of the workflow itself.
 */
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Data.Storage;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Data.Storage;

namespace Umbraco.Deploy.Forms
{
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(DeployComposer))]
    public class SignatureRefresherComposer : IComposer
    {
        public void Compose(Composition composition)
        {
            // The attribute already sets a minimum runtime level. This check also skips
            // composition at any level other than Run, so neither component is added in states
            // such as install or upgrade.
            if (composition.RuntimeState.Level != RuntimeLevel.Run)
                return;
            
            // Exactly one of the two components is appended, so the event hooks below are wired
            // only when forms are not stored in the database.
            if (Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb)
                composition.Components().Append<SignatureRefresherDbComponent>();
            else
                composition.Components().Append<SignatureRefresherComponent>();
        }
    }

    public class SignatureRefresherComponent : IComponent
    {
        private readonly ISignatureService _signatureService;
        private readonly IServiceConnectorFactory _serviceConnectorFactory;
        private readonly IFormStorage _formStorage;
        private readonly IWorkflowStorage _workflowStorage;
        private readonly IPrevalueSourceStorage _prevalueSourceStorage;
        private readonly IDataSourceStorage _dataSourceStorage;

        public SignatureRefresherComponent(ISignatureService signatureService, IServiceConnectorFactory serviceConnectorFactory, 
            IFormStorage formStorage, IWorkflowStorage workflowStorage, 
            IPrevalueSourceStorage prevalueSourceStorage, IDataSourceStorage dataSourceStorage)
        {
            _signatureService = signatureService;
            _serviceConnectorFactory = serviceConnectorFactory;

            _formStorage = formStorage;
            _workflowStorage = workflowStorage;
            _prevalueSourceStorage = prevalueSourceStorage;
            _dataSourceStorage = dataSourceStorage;
        }

        public void Initialize()
        {
            // Local storage events: creates and saves rebuild the artifact and store its
            // signature. Deletes of forms, prevalue sources and data sources drop the signature by
            // the entity's UDI.
            _formStorage.Created += (sender, args) => SetSignature(GetArtifact(args.Form));
            _formStorage.Saved += (sender, args) => SetSignature(GetArtifact(args.Form));
            _formStorage.Deleted += (sender, args) => _signatureService.ClearSignature(args.Form.GetUdi());

            _workflowStorage.Created += (sender, args) => SetSignature(GetArtifact(args.Workflow));
            _workflowStorage.Saved += (sender, args) => SetSignature(GetArtifact(args.Workflow));
            // A deleted workflow still sets a signature. GetArtifact for a workflow returns its
            // owning form's artifact, so the form is re-signed after losing the workflow.
            _workflowStorage.Deleted += (sender, args) => SetSignature(GetArtifact(args.Workflow));

            _prevalueSourceStorage.Created += (sender, args) => SetSignature(GetArtifact(args.FieldPreValueSource));
            _prevalueSourceStorage.Saved += (sender, args) => SetSignature(GetArtifact(args.FieldPreValueSource));
            _prevalueSourceStorage.Deleted += (sender, args) => _signatureService.ClearSignature(args.FieldPreValueSource.GetUdi());
            
            _dataSourceStorage.Created += (sender, args) => SetSignature(GetArtifact(args.FormDataSource));
            _dataSourceStorage.Saved += (sender, args) => SetSignature(GetArtifact(args.FormDataSource));
            _dataSourceStorage.Deleted += (sender, args) => _signatureService.ClearSignature(args.FormDataSource.GetUdi());

            // The same twelve event cases are also registered with the signature service by event
            // name. These handlers act through the refresher that the service passes in, not
            // through the injected service directly.
            _signatureService.RegisterHandler<IFormStorage, FormEventArgs>("Created",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.Form)));

            _signatureService.RegisterHandler<IFormStorage, FormEventArgs>("Saved",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.Form)));

            _signatureService.RegisterHandler<IFormStorage, FormEventArgs>("Deleted",
                (refresher, args) => refresher.ClearSignature(args.Form.GetUdi()));
            

            _signatureService.RegisterHandler<IWorkflowStorage, WorkflowEventArgs>("Created",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.Workflow)));

            _signatureService.RegisterHandler<IWorkflowStorage, WorkflowEventArgs>("Saved",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.Workflow)));

            // As with the local handler, deleting a workflow re-signs the owning form rather than
            // clearing a signature.
            _signatureService.RegisterHandler<IWorkflowStorage, WorkflowEventArgs>("Deleted",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.Workflow)));

            _signatureService.RegisterHandler<IPrevalueSourceStorage, FieldPreValueSourceEventArgs>("Created",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.FieldPreValueSource)));

            _signatureService.RegisterHandler<IPrevalueSourceStorage, FieldPreValueSourceEventArgs>("Saved",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.FieldPreValueSource)));

            _signatureService.RegisterHandler<IPrevalueSourceStorage, FieldPreValueSourceEventArgs>("Deleted",
                (refresher, args) => refresher.ClearSignature(args.FieldPreValueSource.GetUdi()));
            

            _signatureService.RegisterHandler<IDataSourceStorage, FormDataSourceEventArgs>("Created",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.FormDataSource)));

            _signatureService.RegisterHandler<IDataSourceStorage, FormDataSourceEventArgs>("Saved",
                (refresher, args) => refresher.SetSignature(GetArtifact(args.FormDataSource)));

            _signatureService.RegisterHandler<IDataSourceStorage, FormDataSourceEventArgs>("Deleted",
                (refresher, args) => refresher.ClearSignature(args.FormDataSource.GetUdi()));
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Signature updates from the local handlers always go through the signature service. A workflow saved
        /// before its form has no form artifact yet: the form's own save sets the signature.
        /// </summary>
        private void SetSignature(IArtifact artifact)
        {
            if (artifact != null)
                _signatureService.SetSignature(artifact);
        }

        private IArtifact GetArtifact(Umbraco.Forms.Core.Models.Form entity)
        {
            // A fresh cache per call means no state is shared between artifact builds. The
            // connector is picked by the entity type of the entity's own UDI.
            var cache = new DictionaryCache();
            var udi = entity.GetUdi();
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(entity, cache);
        }

        private IArtifact GetArtifact(Umbraco.Forms.Core.Interfaces.IWorkflow entity)
        {
            var cache = new DictionaryCache();
            // The UDI is built from the workflow's Form id with the "forms-form" entity type. The
            // form connector is therefore used and loads the form by UDI, so the returned artifact
            // is the form's, not the workflow's.
            var udi = new GuidUdi("forms-form", entity.Form);
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(udi, cache);
        }

        private IArtifact GetArtifact(IFieldPreValueSource entity)
        {
            // Follows the same pattern as the form overload: the connector comes from the entity's
            // own UDI, and the artifact is built from the entity instance.
            var cache = new DictionaryCache();
            var udi = entity.GetUdi();
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(entity, cache);
        }

        private IArtifact GetArtifact(FormDataSource entity)
        {
            // Data sources follow the same pattern, with their own UDI picking the connector.
            var cache = new DictionaryCache();
            var udi = entity.GetUdi();
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(entity, cache);
        }
    }
}
