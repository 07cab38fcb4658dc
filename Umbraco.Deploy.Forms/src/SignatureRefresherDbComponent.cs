/*
 * Keeps Deploy signatures in step with Umbraco Forms changes: it subscribes to the create, save
 * and delete events of forms, prevalue sources, data sources, workflows and folders. Save and
 * create handlers rebuild an artifact and store its signature, while most delete handlers clear
 * the signature for the entity's Udi. Each artifact is built by looking up a service connector
 * from the Udi's entity type and asking it for the artifact. Handlers are attached twice in
 * Initialize: directly on the Forms services and as named-event handlers registered with the
 * signature service.
 */
using System;
using System.Collections.Generic;

using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Connectors;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Models;
using Umbraco.Forms.Core.Services;

namespace Umbraco.Deploy.Forms
{
    public class SignatureRefresherDbComponent : IComponent
    {
        /// <summary>
        /// Receives every computed signature; SetSignature and ClearSignature on it are the only
        /// outputs of this component.
        /// </summary>
        private readonly ISignatureService _signatureService;
        /// <summary>
        /// Resolves the connector for an entity type, which turns a Forms entity or Udi into an
        /// artifact.
        /// </summary>
        private readonly IServiceConnectorFactory _serviceConnectorFactory;

        private readonly IFormService _formService;
        private readonly IPrevalueSourceService _prevalueSourceService;
        private readonly IDataSourceService _dataSourceService;

        public SignatureRefresherDbComponent(
            ISignatureService signatureService,
            IServiceConnectorFactory serviceConnectorFactory,
            IFormService formService,
            IPrevalueSourceService prevalueSourceService,
            IDataSourceService dataSourceService
            )
        {
            _signatureService = signatureService;
            _serviceConnectorFactory = serviceConnectorFactory;

            _formService = formService;
            _prevalueSourceService = prevalueSourceService;
            _dataSourceService = dataSourceService;
        }

        /// <summary>
        /// Wires up all handlers; nothing is signed until this runs, and calling it twice would
        /// attach every handler a second time.
        /// </summary>
        public void Initialize()
        {
            // itemset
            UmbracoFormsCompatibility.AddCreatedEventHandler(_formService, (sender, args) => { SetSignature(GetArtifact(args.Form)); });
            UmbracoFormsCompatibility.AddSavedEventHandler(_formService, (sender, args) => { SetSignature(GetArtifact(args.Form)); });
            // Delete only needs the identity, so no artifact is built and the signature for the
            // Udi is cleared.
            UmbracoFormsCompatibility.AddDeletedEventHandler(_formService, (sender, args) => { _signatureService.ClearSignature(args.Form.GetUdi()); });

            UmbracoFormsCompatibility.AddCreatedEventHandler(_prevalueSourceService, (sender, args) => { SetSignature(GetArtifact(args.FieldPreValueSource)); });
            UmbracoFormsCompatibility.AddSavedEventHandler(_prevalueSourceService, (sender, args) => { SetSignature(GetArtifact(args.FieldPreValueSource)); });
            UmbracoFormsCompatibility.AddDeletedEventHandler(_prevalueSourceService, (sender, args) => { _signatureService.ClearSignature(args.FieldPreValueSource.GetUdi()); });

            UmbracoFormsCompatibility.AddCreatedEventHandler(_dataSourceService, (sender, args) => { SetSignature(GetArtifact(args.FormDataSource)); });
            UmbracoFormsCompatibility.AddSavedEventHandler(_dataSourceService, (sender, args) => { SetSignature(GetArtifact(args.FormDataSource)); });
            // The cast makes the GetUdi(this IFormDataSource) extension apply, since
            // UdiGetterExtensions has no overload for FormDataSource itself.
            UmbracoFormsCompatibility.AddDeletedEventHandler(_dataSourceService, (sender, args) => { _signatureService.ClearSignature(((IFormDataSource)args.FormDataSource).GetUdi()); });

            // folder
            UmbracoFormsCompatibility.AddFolderEventHandlersForSignatureService(this, new Dictionary<string, string>
            {
                { "Created", nameof(CreateFolderCreatedOrSavedAction) },
                { "Saved", nameof(CreateFolderCreatedOrSavedAction) },
                { "Deleted", nameof(CreateFolderDeletedAction) },
            });

            // itemset map
            _signatureService.RegisterHandler<IFormService, FormEventArgs>("Created", (refresher, args) => refresher.SetSignature(GetArtifact(args.Form)));
            // These handlers are looked up by service type and event name, and receive the
            // refresher instead of calling the captured signature service.
            _signatureService.RegisterHandler<IFormService, FormEventArgs>("Saved", (refresher, args) => refresher.SetSignature(GetArtifact(args.Form)));
            _signatureService.RegisterHandler<IFormService, FormEventArgs>("Deleted", (refresher, args) => refresher.ClearSignature(args.Form.GetUdi()));
            // Workflow events re-sign the owning form, because GetArtifact for a workflow builds
            // the artifact of the form with Id entity.Form.
            _signatureService.RegisterHandler<IWorkflowServices, WorkflowEventArgs>("Created", (refresher, args) => refresher.SetSignature(GetArtifact(args.Workflow)));
            _signatureService.RegisterHandler<IWorkflowServices, WorkflowEventArgs>("Saved", (refresher, args) => refresher.SetSignature(GetArtifact(args.Workflow)));
            // A workflow delete also refreshes the form's signature rather than clearing it, since
            // the form still exists.
            _signatureService.RegisterHandler<IWorkflowServices, WorkflowEventArgs>("Deleted", (refresher, args) => refresher.SetSignature(GetArtifact(args.Workflow)));

            _signatureService.RegisterHandler<IPrevalueSourceService, FieldPreValueSourceEventArgs>("Created", (refresher, args) => refresher.SetSignature(GetArtifact(args.FieldPreValueSource)));
            _signatureService.RegisterHandler<IPrevalueSourceService, FieldPreValueSourceEventArgs>("Saved", (refresher, args) => refresher.SetSignature(GetArtifact(args.FieldPreValueSource)));
            _signatureService.RegisterHandler<IPrevalueSourceService, FieldPreValueSourceEventArgs>("Deleted", (refresher, args) => refresher.ClearSignature(args.FieldPreValueSource.GetUdi()));

            _signatureService.RegisterHandler<IDataSourceService, FormDataSourceEventArgs>("Created", (refresher, args) => refresher.SetSignature(GetArtifact(args.FormDataSource)));
            _signatureService.RegisterHandler<IDataSourceService, FormDataSourceEventArgs>("Saved", (refresher, args) => refresher.SetSignature(GetArtifact(args.FormDataSource)));
            _signatureService.RegisterHandler<IDataSourceService, FormDataSourceEventArgs>("Deleted", (refresher, args) => refresher.ClearSignature(((IFormDataSource)args.FormDataSource).GetUdi()));

            // folder map
            UmbracoFormsCompatibility.RegisterFolderHandlersForSignatureService(this, _signatureService, new Dictionary<string, string>
            {
                { "Created", nameof(CreateFolderCreatedOrSavedAction) },
                { "Saved", nameof(CreateFolderCreatedOrSavedAction) },
                { "Deleted", nameof(CreateFolderDeletedAction) },
            });
        }

        /// <summary>
        /// Empty, so the handlers attached in Initialize are never detached.
        /// </summary>
        public void Terminate()
        { }

        private void SetSignature(IArtifact artifact)
        {
            _signatureService.SetSignature(artifact);
        }

        /// <summary>
        /// Casting to object selects the connector's entity overload of GetArtifact, not the Udi
        /// overload used for workflows. A fresh DictionaryCache is made for each call, so nothing
        /// cached carries over between events.
        /// </summary>
        private IArtifact GetArtifact(Form entity)
        {
            var cache = new DictionaryCache();
            var udi = entity.GetUdi();
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact((object)entity, cache);
        }

        /// <summary>
        /// Ignores the workflow's own data: it builds a "forms-form" Udi from entity.Form, so the
        /// connector loads the form by Udi.
        /// </summary>
        private IArtifact GetArtifact(IWorkflow entity)
        {
            var cache = new DictionaryCache();
            var udi = new GuidUdi("forms-form", entity.Form);
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(udi, cache);
        }

        private IArtifact GetArtifact(IFieldPreValueSource entity)
        {
            var cache = new DictionaryCache();
            var udi = entity.GetUdi();
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact((object)entity, cache);
        }

        /// <summary>
        /// Same pattern as the Form overload, with the cast picking the IFormDataSource GetUdi
        /// extension.
        /// </summary>
        private IArtifact GetArtifact(FormDataSource entity)
        {
            var cache = new DictionaryCache();
            var udi = ((IFormDataSource)entity).GetUdi();
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact((object)entity, cache);
        }

        // for compatibility
        // because we cannot have generic methods with typed parameters, the action must return Action<object, T>
        private Action<object, T> CreateFolderCreatedOrSavedAction<T>()
        {
            return (o, e) => _signatureService.SetSignature(GetFolderArtifactFromEvent(e));
        }

        // for compatibility
        // because we cannot have generic methods with typed parameters, the action must return Action<object, T>
        private Action<object, T> CreateFolderDeletedAction<T>()
        {
            return (o, e) => _signatureService.ClearSignature(GetFolderUdiFromEvent(e));
        }

        /// <summary>
        /// GetFolderFromEvent extracts both the folder entity and its Udi from the untyped event
        /// args; the Udi's entity type picks the connector.
        /// </summary>
        private IArtifact GetFolderArtifactFromEvent(object e)
        {
            var cache = new DictionaryCache();
            UmbracoFormsCompatibility.GetFolderFromEvent(e, out var entity, out var udi);
            return _serviceConnectorFactory.GetConnector(udi.EntityType).GetArtifact(entity, cache);
        }

        /// <summary>
        /// Deletion only needs the Udi, so the folder entity is discarded.
        /// </summary>
        private GuidUdi GetFolderUdiFromEvent(object e)
        {
            UmbracoFormsCompatibility.GetFolderFromEvent(e, out _, out var udi);
            return udi;
        }
    }
}
