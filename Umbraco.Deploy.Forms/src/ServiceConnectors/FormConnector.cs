/*
 * Converts forms between their stored entities and deploy artifacts, and back again on the target.
 * Each lookup checks Configuration.StoreUmbracoFormsInDb to choose between the form service
 * (database) and form storage (files). The export path runs GetArtifact, then Map, which copies
 * the form, gathers its workflows and records dependencies. Along the way it replaces local
 * integer document ids with GUID keys so they mean the same thing on another site. The import path
 * runs ProcessInit, which builds a Form and schedules pass 10, and then Pass10, which checks
 * providers, writes workflows, turns keys back into local ids and inserts or updates the form.
 * Explode and GetRange turn identifiers into UDI ranges, and Compare reports differences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Umbraco.Core;
using Umbraco.Core.Cache;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Mapping;
using Umbraco.Core.Models;
using Umbraco.Core.Persistence;
using Umbraco.Core.Services;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Deploy.Core;
using Umbraco.Deploy.Exceptions;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Data.Storage;
using Umbraco.Forms.Core.Extensions;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Models;
using Umbraco.Forms.Core.Providers;
using Umbraco.Forms.Core.Services;
using Umbraco.Deploy.Forms.Artifacts;
using Umbraco.Forms.Core.Enums;
using Task = System.Threading.Tasks.Task;

namespace Umbraco.Deploy.Forms.ServiceConnectors
{
    using Configuration = Umbraco.Forms.Core.Configuration;

    /// <summary>
    /// Binds this connector to the "forms-form" entity type, whose identifiers are GUID based.
    /// </summary>
    [UdiDefinition("forms-form", UdiType.GuidUdi)]
    public class FormConnector : ServiceConnectorBase2<FormArtifact, GuidUdi, ArtifactDeployState<FormArtifact, Form>>
    {
        /// <summary>
        /// Key of the workflow setting that holds a document reference: an integer id on the source
        /// site, a GUID key inside the artifact.
        /// </summary>
        private const string SaveAsUmbracoNodeRootNodeSettingKey = "RootNode";
        private readonly IFormStorage _formStorage;
        private readonly IFormService _formService;
        private readonly IWorkflowServices _workflowServices;
        private readonly IWorkflowStorage _workflowStorage;
        private readonly IEntityService _entityService;
        private readonly FieldCollection _fieldCollection;
        private readonly WorkflowCollection _workflowCollection;
        private readonly UmbracoMapper _mapper;
        private readonly ILogger _logger;
        private readonly AppCaches _appCaches;
        /// <summary>
        /// Display name given to the root range that covers every form.
        /// </summary>
        private const string OpenUdiName = "ALL FORMS";
        /// <summary>
        /// Selectors accepted for form ranges; both the root range and single-form ranges are
        /// checked against this list.
        /// </summary>
        private static readonly string[] ValidOpenSelectors = new string[] { "this", "this-and-descendants" };

        public FormConnector(
            IEntityService entityService,
            IWorkflowStorage workflowStorage,
            IFormStorage formStorage,
            IFormService formService,
            IWorkflowServices workflowServices,
            FieldCollection fieldCollection,
            WorkflowCollection workflowCollection,
            UmbracoMapper mapper,
            ILogger logger,
            AppCaches appCaches
            )
        {
            _formStorage = formStorage;
            _formService = formService;
            _workflowServices = workflowServices;
            _workflowStorage = workflowStorage;
            _entityService = entityService;
            _fieldCollection = fieldCollection;
            _workflowCollection = workflowCollection;
            _mapper = mapper;
            _logger = logger;
            _appCaches = appCaches;
        }

        #region GetArtifact

        // gets an artifact, from an Umbraco entity.
        public override FormArtifact GetArtifact(object o, IContextCache contextCache)
        {
            // Any object that isn't a Form is rejected with InvalidEntityTypeException, after its
            // type name is logged.
            if (o is not Form entity)
            {
                _logger.Debug<FormConnector>("Unexpected entity type {fullName}. ", o.GetType().FullName);
                throw new InvalidEntityTypeException("Unexpected entity type \"" + o.GetType().FullName + "\".");
            }
            // The form's own UDI becomes the artifact identity, so the artifact is keyed by the
            // form GUID.
            return GetArtifact(entity.GetUdi(), entity, contextCache);
        }

        // gets an artifact, from an identifier.
        public override FormArtifact GetArtifact(GuidUdi udi, IContextCache contextCache)
        {
            EnsureType(udi);
            try
            {
                Form entity;
                // The storage mode is read on every call, so the same connector serves
                // database-backed and file-backed sites.
                if (Configuration.StoreUmbracoFormsInDb)
                {
                    entity = _formService.GetViaVersionCompatiblity(udi.Guid);
                    _logger.Debug<FormConnector>("Got Form artifact with Guid {guid} from DB", udi.Guid);
                }
                else
                {
                    entity = _formStorage.GetForm(udi.Guid);
                    _logger.Debug<FormConnector>("Got Form artifact with Guid {guid} from file", udi.Guid);
                }
                return GetArtifact(entity.GetUdi(), entity, contextCache);
            }
            catch (Exception x)
            {
                // These three exception types all count as "form not present" and give a null
                // artifact rather than an error. Any other exception propagates unchanged.
                if (x is NullReferenceException or EntityNotFoundException or FileNotFoundException)
                {
                    _logger.Debug<FormConnector>("Cannot find the Form on disk/db.We are most likely then on the target site - which does not have the file nad thus needs to be deployed. Exception type was {exception}", x.GetType());
                    return null;
                }
                throw;
            }
        }

        // gets an artifact from an Umbraco entity.
        private FormArtifact GetArtifact(GuidUdi udi, Form form,
            IContextCache contextCache)
        {
            // A fresh dependency collection is created for each artifact; Map fills it while it
            // walks workflows, pages, prevalue sources, the data source and the folder.
            ArtifactDependencyCollection dependencies = new();

            // A null form yields a null artifact, and dependencies are attached only when an
            // artifact was built.
            FormArtifact art = form == null ? null : Map(udi, form, dependencies, contextCache);
            if (art != null)
                art.Dependencies = dependencies;
            return art;
        }
        #endregion

        #region Maps

        // maps a entity to a Form artifact.
        private FormArtifact Map(GuidUdi udi, Form form, ICollection<ArtifactDependency> dependencies, IContextCache contextCache)
        {
            FormArtifact art = new(udi);
            // The mapper copies the form's own properties; workflows, the submit page and
            // dependencies are filled in by the steps that follow.
            _mapper.Map(form, art);

            // Workflows come from one of three sources: the workflow service when forms live in
            // the database; the form's WorkflowIds, looked up one by one in file storage; or, when
            // that list is empty, every workflow file storage returns for the form.
            if (Configuration.StoreUmbracoFormsInDb)
            {
                var workflows = _workflowServices.Get(form);
                List<FormArtifact.Workflow> artifactWorkFlow = new();
                workflows.ToList().ForEach(workflow =>
                {
                    FormArtifact.Workflow aWorkflow = new();
                    _mapper.Map(workflow, aWorkflow);
                    // Turns the root-node document id in this workflow's settings into a key and
                    // records the document as a dependency.
                    ConvertIdsToKeysInWorkflowSettings(workflow, aWorkflow, dependencies);
                    artifactWorkFlow.Add(aWorkflow);
                    _logger.Debug<FormConnector>("DB: Added workflow {workflowName} for form {formName}. ", aWorkflow.Name, form.Name);
                });

                art.Workflows = artifactWorkFlow;
            }
            else if (form.WorkflowIds.Any())
            {
                List<FormArtifact.Workflow> artifactWorkFlow = new();
                foreach (Guid workflowAssignedToForm in form.WorkflowIds)
                {
                    var workflow = _workflowStorage.GetWorkflow(workflowAssignedToForm);
                    // A workflow id with no stored workflow is logged and left out, so the
                    // artifact lists only the workflows that were found.
                    if (workflow is not null)
                    {
                        FormArtifact.Workflow aWorkflow = new();
                        _mapper.Map(workflow, aWorkflow);
                        ConvertIdsToKeysInWorkflowSettings(workflow, aWorkflow, dependencies);
                        artifactWorkFlow.Add(aWorkflow);
                        _logger.Debug<FormConnector>("File: Added workflow {workflowName} for form {formName}. ", aWorkflow.Name, form.Name);
                    }
                    else
                    {
                        _logger.Debug<FormConnector>("File: Workflow {workflowName} not found for form {formName}. Eventually the workflow will be added in another iteration -> skip for now ", workflowAssignedToForm, form.Name);
                    }
                }
                art.Workflows = artifactWorkFlow;
            }
            else
            {
                // Fallback - happens for some reason.
                List<FormArtifact.Workflow> artifactWorkFlow = new();
                // Used only when file storage is in use and the form lists no workflow ids.
                _workflowStorage.GetAllWorkFlows(form).ToList().ForEach(workflow =>
                {
                    FormArtifact.Workflow aWorkflow = new();
                    _mapper.Map(workflow, aWorkflow);
                    ConvertIdsToKeysInWorkflowSettings(workflow, aWorkflow, dependencies);
                    artifactWorkFlow.Add(aWorkflow);
                    _logger.Debug<FormConnector>("File: Added workflow {workflowName} for form {formName}. ", aWorkflow.Name, form.Name);
                });

                art.Workflows = artifactWorkFlow;
            }

            // Zero or a negative value means no submit page. For example, id 1234 is resolved
            // through the context cache to a document key K, which becomes the UDI document/K and
            // is added as a dependency.
            if (form.GoToPageOnSubmit > 0)
            {
                Attempt<Guid> keyAttempt = contextCache.GetEntityKeyById(_entityService, form.GoToPageOnSubmit, UmbracoObjectTypes.Document);
                // If no key is found, no dependency is added and GoToPageOnSubmit is not set here.
                if (keyAttempt.Success)
                {
                    var target = new GuidUdi("document", keyAttempt.Result);
                    dependencies.Add(new ArtifactDependency(target, false, ArtifactDependencyMode.Exist));
                    art.GoToPageOnSubmit = target;
                }
            }

            // Does the ones with prevalues.
            foreach (Guid val in form.AllFields.Where(x => x.PreValueSourceId != Guid.Empty).Select(x => x.PreValueSourceId))
            {
                // One dependency is added for each field that points to a prevalue source, so the
                // source is required on the target.
                var preValueSourceUdi = Udi.Create("forms-prevalue", val);
                dependencies.Add(new ArtifactDependency(preValueSourceUdi, false, ArtifactDependencyMode.Exist));
                _logger.Debug<FormConnector>("File: Added prevalue dependency {prevalueUdi} for form {formName}. ", preValueSourceUdi, form.Name);
            }

            // A form bound to a data source depends on that data source artifact.
            if (form.HasDataSource())
            {
                var dataSourceUdi = Udi.Create("forms-datasource", form.DataSource.Id);
                dependencies.Add(new ArtifactDependency(dataSourceUdi, false, ArtifactDependencyMode.Exist));
                _logger.Debug<FormConnector>("File: Added datasource dependency {prevalueUdi} for form {formName}. ", dataSourceUdi, form.Name);
            }

            // A form kept in a folder depends on that folder; a null folder id adds nothing.
            var folderId = form.GetFolderId();
            if (folderId != null)
            {
                var folderUdi = CreateFolderUdi(folderId.Value);
                dependencies.Add(new ArtifactDependency(folderUdi, false, ArtifactDependencyMode.Exist));
            }

            return art;
        }

        /// <summary>
        /// Changes the root-node setting from a local integer id to a document GUID key. It acts
        /// only when the workflow type matches the fixed GUID, settings exist, the key is present
        /// and its value parses as an integer. For example, "1050" resolves to key K, the setting
        /// becomes K's string form and a document dependency on K is recorded. A value that is
        /// already a GUID does not parse as an integer, so it is left as it is.
        /// </summary>
        private void ConvertIdsToKeysInWorkflowSettings(
            IWorkflow workflow,
            FormArtifact.Workflow workflowArtifact,
            ICollection<ArtifactDependency> dependencies)
        {
            if (workflow.WorkflowTypeId == Guid.Parse("89FB1E31-9F36-4e08-9D1B-AF1180D340DB") &&
                workflowArtifact.Settings != null &&
                workflowArtifact.Settings.ContainsKey(SaveAsUmbracoNodeRootNodeSettingKey) &&
                int.TryParse(workflowArtifact.Settings[SaveAsUmbracoNodeRootNodeSettingKey], out var rootNodeId))
            {
                // This is a SaveAsUmbracoWorkflow
                Attempt<Guid> result = _entityService.GetKey(rootNodeId, UmbracoObjectTypes.Document);
                if (result.Success)
                {
                    workflowArtifact.Settings[SaveAsUmbracoNodeRootNodeSettingKey] = result.Result.ToString();
                    ArtifactDependency dependency = new(new GuidUdi("document", result.Result), false, ArtifactDependencyMode.Exist);
                    dependencies.Add(dependency);
                }
                else
                {
                    // When the document can't be found, the setting is dropped so no source-only
                    // integer id is carried to another site.
                    workflowArtifact.Settings.Remove(SaveAsUmbracoNodeRootNodeSettingKey);
                }
            }
        }

        /// <summary>
        /// Folder UDIs are created closed so they name the single folder, not a range.
        /// </summary>
        private static Udi CreateFolderUdi(Guid id) => new GuidUdi("forms-folder", id).EnsureClosed();
        #endregion

        /// <summary>
        /// Only the mapper's work is done here; Pass10 sets workflows, the submit page id and
        /// persistence afterwards.
        /// </summary>
        private Form MapArtifactToForm(FormArtifact art)
        {
            Form form = new();
            _mapper.Map(art, form);
            return form;
        }

        #region UdiRanges

        /// <summary>
        /// Expands a range into form UDIs. The root range adds every stored form; a single-form
        /// range adds that form's UDI, or nothing if the form can't be found.
        /// </summary>
        public override void Explode(UdiRange range, List<Udi> udis)
        {
            EnsureType(range.Udi);
            // A root UDI carries no GUID and stands for all forms of this type.
            if (range.Udi.IsRoot)
            {
                EnsureSelector(range, ValidOpenSelectors);

                if (Configuration.StoreUmbracoFormsInDb)
                {
                    var forms = _formService.GetViaVersionCompatiblity();
                    forms.ToList().ForEach(
                        f => _logger.Debug<FormConnector>("Fetching from DB the form {form}", f.GetUdi())
                    );
                    udis.AddRange(_formService.GetViaVersionCompatiblity().Select(f => f.GetUdi()));
                }
                else
                {
                    var forms = _formStorage.GetAllForms();
                    forms.ToList().ForEach(f =>
                    {
                        _logger.Debug<FormConnector>("Fetching from file the form {form}", f.GetUdi());
                        udis.Add(f.GetUdi());
                    });
                }
                return;
            }

            // A range that isn't the root names one form by its GUID.
            var gudi = (GuidUdi)range.Udi;
            Form form;
            if (Configuration.StoreUmbracoFormsInDb)
            {
                _logger.Debug<FormConnector>("Fetching from DB the form {form}", gudi.Guid);
                form = _formService.GetViaVersionCompatiblity(gudi.Guid);
            }
            else
            {
                _logger.Debug<DataSourceConnector>("Fetching from form the form {form}", gudi.Guid);
                form = _formStorage.GetForm(gudi.Guid);
            }

            // A missing form adds nothing to the list and raises no error.
            if (form == null)
            {
                return;
            }

            // The selector is checked only after the form was found.
            EnsureSelector(range.Selector, ValidOpenSelectors);
            udis.Add(form.GetUdi());
        }

        // gets an udi and a range, from a string.
        public override NamedUdiRange GetRange(string entityType, string sid, string selector)
        {
            // A sid of "-1" means all forms. The parse result is ignored, so a sid that isn't a
            // number leaves id at 0 and falls through to the GUID parse. For example, "-1" gives
            // the root range named "ALL FORMS", while a GUID string gives that form's range.
            _ = int.TryParse(sid, out int id);
            if (id == -1)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(Udi.Create("forms-form"), OpenUdiName, selector);
            }

            // Any other sid must be a GUID, or an ArgumentException is thrown.
            if (!Guid.TryParse(sid, out var guid))
            {
                _logger.Debug<FormConnector>("Umbraco Forms Form Invalid identifier {identifier}", nameof(sid));
                throw new ArgumentException("Invalid identifier.", nameof(sid));
            }

            Form form;
            if (Configuration.StoreUmbracoFormsInDb)
            {
                form = _formService.GetViaVersionCompatiblity(guid);
            }
            else
            {
                form = _formStorage.GetForm(guid);
            }

            // An unknown GUID is an error here, unlike in Explode, which skips missing forms.
            if (form == null)
            {
                _logger.Debug<FormConnector>("Could not find an Umbraco Forms Form with the specified identifier {identifier}", nameof(sid));
                throw new ArgumentException("Could not find an Umbraco Form with the specified identifier.", nameof(sid));
            }

            return GetRange(form, selector);
        }
        // gets an udi and a range, from an Udi.
        public override NamedUdiRange GetRange(GuidUdi udi, string selector)
        {
            EnsureType(udi);

            // The root UDI gives the all-forms range without any storage lookup.
            if (udi.IsRoot)
            {
                EnsureSelector(selector, ValidOpenSelectors);
                return new NamedUdiRange(udi, OpenUdiName, selector);
            }

            Form form;
            if (Configuration.StoreUmbracoFormsInDb)
            {
                form = _formService.GetViaVersionCompatiblity(udi.Guid);
            }
            else
            {
                form = _formStorage.GetForm(udi.Guid);
            }

            // A GUID with no stored form raises ArgumentException.
            if (form == null)
            {
                _logger.Debug<FormConnector>("Could not find an Umbraco Forms Form with the specified identifier {identifier}", nameof(udi));
                throw new ArgumentException("Could not find an Umbraco Form with the specified identifier.", nameof(udi));
            }

            return GetRange(form, selector);
        }

        /// <summary>
        /// The range is named after the form, so it can be displayed as that form.
        /// </summary>
        private static NamedUdiRange GetRange(Form e, string selector) => new(e.GetUdi(), e.Name, selector);

        #endregion
        #region Deploy

        // maps an artifact to a Form entity.
        public override ArtifactDeployState<FormArtifact, Form> ProcessInit(FormArtifact art, IDeployContext context)
        {
            EnsureType(art.Udi);

            // Builds the target Form from the artifact; nothing is saved until pass 10.
            Form form = MapArtifactToForm(art);

            // Schedules pass 10 as the only work pass for this artifact.
            return ArtifactDeployState.Create<FormArtifact, Form>(art, form, this, 10);
        }

        /// <summary>
        /// Pass 10 does all the work and then marks the artifact done with -1; any other pass
        /// number only marks it done.
        /// </summary>
        public override void Process(ArtifactDeployState<FormArtifact, Form> state, IDeployContext context, int pass)
        {
            if (pass == 10)
            {
                _logger.Debug<FormConnector>("Umbraco Forms forms Pass 10");
                Pass10(state, context);
                state.NextPass = -1;
            }
            else
            {
                _logger.Debug<FormConnector>("Umbraco Forms forms Pass -1 -> Done & Finished");
                state.NextPass = -1;
            }
        }

        /// <summary>
        /// Order matters. Providers are checked first, so a missing one throws before anything is
        /// written. Then workflows are written, the submit page key is turned into a local id, the
        /// form is inserted or updated, and prevalue caches are cleared for forms that already
        /// existed.
        /// </summary>
        private void Pass10(
            ArtifactDeployState<FormArtifact, Form> state,
            IDeployContext context)
        {
            Form? existingFormViaKey = null;

            // Deal with workflows since we need the form to create those.
            if (state.Artifact.Workflows is not null && state.Artifact.Workflows.Any())
            {
                // Every distinct workflow type in the artifact must be registered on the target.
                foreach (Guid workflowProviderId in state.Artifact.Workflows.Select(x => x.WorkflowTypeId).Distinct())
                {
                    // Ids are compared as strings; any unknown type throws
                    // InvalidOperationException.
                    if (_workflowCollection.Select(x => x.Id.ToString()).Contains(workflowProviderId.ToString()) is false)
                    {
                        _logger.Debug<FormConnector>("Target site does not contain a Workflow Provider with the GUID: {providerId}  for the Form with GUID: {formId} Ensure the DLL containing this provider has been deployed to the target.", workflowProviderId, state.Artifact.Udi);
                        throw new InvalidOperationException("Target site does not contain a Workflow Provider with the GUID:" + workflowProviderId + " for the Form with GUID: " + state.Artifact.Udi + " - Ensure the DLL containing this provider has been deployed to the target.");
                    }
                }

                // Each field type used by the form must be registered on the target. This check
                // sits inside the workflow branch, so it runs only when the artifact has
                // workflows.
                foreach (Guid providerId in state.Entity.AllFields.Select(x => x.FieldTypeId).Distinct())
                {
                    if (_fieldCollection.Any(x => x.Id.Equals(providerId)) is false)
                    {
                        _logger.Debug<FormConnector>("Target site does not contain a FieldType Provider with the GUID: {providerId}  for the Form with GUID: {formId} Ensure the DLL containing this provider has been deployed to the target.", providerId, state.Artifact.Udi);
                        throw new InvalidOperationException("Target site does not contain a FieldType Provider with the GUID:" + providerId + " Ensure the DLL containing this provider has been deployed to the target.");
                    }
                }

                // In database mode the form's workflows are deleted first and the artifact's are
                // then inserted, so the target ends up with exactly the source's set.
                if (Configuration.StoreUmbracoFormsInDb)
                {
                    _workflowServices.Delete(state.Entity);
                    List<Workflow> properWorkflows = new();
                    state.Artifact.Workflows.ForEach(workflow =>
                    {
                        Workflow properWorkflow = new();
                        properWorkflows.Add(_mapper.Map(workflow, properWorkflow));
                        // Turns the root-node document key back into this site's integer id before
                        // the workflow is stored.
                        ConvertKeysToIdsInWorkflowSettings(properWorkflow);
                        _logger.Debug<FormConnector>("Umbraco Forms adding Workflow {id}", properWorkflow.Id);
                    });

                    _workflowServices.Insert(state.Entity, properWorkflows);
                }
                else
                {
                    // In file mode each artifact workflow is written with UpdateWorkflow;
                    // workflows not in the artifact are not removed here.
                    foreach (var workflow in state.Artifact.Workflows)
                    {
                        Workflow properWorkflow = new();
                        _mapper.Map(workflow, properWorkflow);
                        ConvertKeysToIdsInWorkflowSettings(properWorkflow);
                        _workflowStorage.UpdateWorkflow(properWorkflow);
                        _logger.Debug<FormConnector>("Umbraco Forms updating Workflow {id}", properWorkflow.Id);
                    }
                }
            }
            else if (state.Artifact.Workflows is not null && Configuration.StoreUmbracoFormsInDb)
            {
                // The source form has no workflows, so any the target still holds are removed.
                _workflowServices.Delete(state.Entity);
            }

            // Turns the submit page key into this site's document id; if the lookup fails, the
            // entity keeps the value the mapper gave it.
            if (state.Artifact.GoToPageOnSubmit is not null)
            {
                var goToPageOnSubmitIdAttempt = _entityService.GetId((state.Artifact.GoToPageOnSubmit).Guid, UmbracoObjectTypes.Document);
                if (goToPageOnSubmitIdAttempt.Success)
                {
                    state.Entity.GoToPageOnSubmit = goToPageOnSubmitIdAttempt.Result;
                }
            }

            // The form is looked for by matching Id to the artifact Key across all stored forms,
            // which decides between update and insert. SingleOrDefault throws if more than one
            // form matches.
            if (Configuration.StoreUmbracoFormsInDb)
            {
                existingFormViaKey = _formService.GetViaVersionCompatiblity().SingleOrDefault(x =>
                    x.Id == state.Artifact.Key);
                if (existingFormViaKey is not null)
                {
                    _formService.UpdateViaVersionCompatiblity(state.Entity);
                    _logger.Debug<FormConnector>("Umbraco Forms Form DB update state.Entity.Id {id}", state.Entity.Id);
                }
                else
                {
                    _formService.InsertViaVersionCompatiblity(state.Entity);
                    _logger.Debug<FormConnector>("Umbraco Forms Form DB insert state.Entity.Id {id}", state.Entity.Id);
                }
            }
            else
            {
                // Same update-or-insert choice as above, made against file storage.
                existingFormViaKey = _formStorage.GetAllForms().SingleOrDefault(x =>
                    x.Id == state.Artifact.Key);
                if (existingFormViaKey is not null)
                {
                    _formStorage.UpdateForm(state.Entity);
                    _logger.Debug<FormConnector>("Umbraco Forms Form File update state.Entity.Id {id}", state.Entity.Id);
                }
                else
                {
                    _formStorage.InsertForm(state.Entity);
                    _logger.Debug<FormConnector>("Umbraco Forms Form File insert state.Entity.Id {id}", state.Entity.Id);
                }
            }

            // Cache entries are cleared only when an existing form was updated; a newly inserted
            // form has nothing cached yet.
            if (existingFormViaKey is not null)
            {
                // Remove cache on prevalues
                var fieldsWithPrevalues = state.Entity.AllFields.Where(x => x.PreValues != null && x.PreValues.Any());
                foreach (var field in fieldsWithPrevalues)
                {
                    // The key joins field id and form id with no separator, for example
                    // "Forms.PreValues." followed by the field GUID and then the form GUID.
                    string cacheKey = $"Forms.PreValues.{field.Id}{state.Entity.Id}";
                    _appCaches.RuntimeCache.ClearByKey(cacheKey);
                }
            }
        }

        /// <summary>
        /// Reverse of ConvertIdsToKeysInWorkflowSettings. It acts only on the same workflow type,
        /// and only when the root-node value parses as a GUID. The value is replaced by the local
        /// document id, or the setting is removed if no document on this site has that key.
        /// </summary>
        private void ConvertKeysToIdsInWorkflowSettings(
            Workflow workflow)
        {
            if (workflow.WorkflowTypeId == Guid.Parse("89FB1E31-9F36-4e08-9D1B-AF1180D340DB") &&
                workflow.Settings != null &&
                workflow.Settings.ContainsKey(SaveAsUmbracoNodeRootNodeSettingKey) &&
                Guid.TryParse(workflow.Settings[SaveAsUmbracoNodeRootNodeSettingKey], out var rootNodeKey))
            {
                // This is a SaveAsUmbracoWorkflow
                Attempt<int> idAttempt = _entityService.GetId(rootNodeKey, UmbracoObjectTypes.Document);
                if (idAttempt.Success)
                {
                    workflow.Settings[SaveAsUmbracoNodeRootNodeSettingKey] = idAttempt.Result.ToString();
                }
                else
                {
                    workflow.Settings.Remove(SaveAsUmbracoNodeRootNodeSettingKey);
                }
            }
        }
        #endregion
        #region Compare
        /// <summary>
        /// Equality comes from the base comparison. Only when the artifacts differ and a
        /// differences list was passed are readable notes added for the name, the submit page and
        /// the field count.
        /// </summary>
        public override bool Compare(FormArtifact art1, FormArtifact art2, ICollection<Difference> differences = null)
        {
            // Are the two artifacts equal?
            var equal = base.Compare(art1, art2, differences);

            // Equal, yes - done
            // Not equal but no details were required - done
            if (equal || differences == null)
            {
                return equal;
            }

            // Otherwise, equality = not simple, analyse
            if (art1.Name != art2.Name)
            {
                differences.Add(new Difference("Form names are different between environments."));
            }

            // Compares the UDIs, so the same document gives equal values on both sites even though
            // its integer ids differ.
            if (art1.GoToPageOnSubmit != art2.GoToPageOnSubmit)
            {
                differences.Add(new Difference("The picked Goto Page on Submit is different between environments."));
            }

            if (art1.NumberOfFields != art2.NumberOfFields)
            {
                // For example, a source with 5 fields and a target with 4 gives "The source
                // contains 5 fields & the target contains 4."
                differences.Add(new Difference($"The number of fields in the form are different between environments. The source contains {art1.NumberOfFields} fields & the target contains {art2.NumberOfFields}."));
            }
            // Returns false even when none of these three properties differ, since the base
            // comparison already found the artifacts unequal.
            return false;
        }
        #endregion 
    }
}
