/*
 * Lets deployment code read and write Forms model members and call Forms service methods that
 * exist in some Forms releases and not in others, by going through reflection instead of compiled
 * member access. Properties on fields, pages, forms and workflows are read and written through
 * optional-property helpers that take a fallback value. Id and Name on workflows, data sources and
 * prevalue sources go through delegates that are built once and cached in lazy static fields.
 * Service calls choose an overload by method name plus a parameter filter, so the same call binds
 * to whichever signature the loaded assembly offers. Folder support is found by type name at run
 * time, and the helpers that resolve the folder service return empty, null or nothing when that
 * type can't be found.
 */
namespace Umbraco.Deploy.Forms
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Umbraco.Deploy.Core;
    using Umbraco.Forms.Core;
    using Umbraco.Forms.Core.Models;

    using System.Linq;
    using System.Reflection;
    using System.Web.Mvc;
    using Umbraco.Core;
    using Umbraco.Core.Composing;
    using Umbraco.Deploy.Forms.Artifacts; 
    using Umbraco.Forms.Core.Interfaces;
    using Umbraco.Forms.Core.Services;

    /// <summary>
    /// Provides access to features of Umbraco Forms <c>v8.9</c> - <c>v9.0</c> via indirect property access to support both versions.
    /// </summary>
    public static class UmbracoFormsCompatibility
    {
        #region Field

        // in Core.Models.Field of Forms 8.9-10
        // public bool AllowMultipleFileUploads { get; set; }
        // public IEnumerable<AllowedUploadType> AllowedUploadTypes { get; set; }
        internal static bool GetAllowMultipleFileUploads(this Field field)
            => field.GetOptionalPropertyValue("AllowMultipleFileUploads", true);

        /// <summary>
        /// Writes the same name that GetAllowMultipleFileUploads reads; that read passes true as
        /// its fallback, so a field on a release without this property reports multiple uploads as
        /// allowed.
        /// </summary>
        internal static void SetAllowMultipleFileUploads(this Field field, bool value)
            => field.SetOptionalPropertyValue("AllowMultipleFileUploads", value);

        /// <summary>
        /// The fallback is an empty sequence, not null, so callers can enumerate the result without
        /// a null check.
        /// </summary>
        internal static IEnumerable<FormArtifact.AllowedUploadType> GetAllowedUploadTypes(this Field field)
            => field.GetOptionalPropertyValue("AllowedUploadTypes", Enumerable.Empty<FormArtifact.AllowedUploadType>());

        /// <summary>
        /// The value is handed over as FormArtifact.AllowedUploadType items, so the artifact type
        /// has to be usable by the optional-property setter for the target member.
        /// </summary>
        internal static void SetAllowedUploadTypes(this Field field, IEnumerable<FormArtifact.AllowedUploadType> value)
            => field.SetOptionalPropertyValue("AllowedUploadTypes", value);

        #endregion

        #region FieldCondition

        // in Core.Models.Page of Forms 8.9-9
        // public FieldCondition ButtonCondition { get; set; }

        internal static FieldCondition GetButtonCondition(this Page page)
            => page.GetOptionalPropertyValue<FieldCondition>("ButtonCondition", null);

        /// <summary>
        /// Pairs with GetButtonCondition, whose fallback is null, so a null condition from the
        /// getter is indistinguishable from a page that has no such property.
        /// </summary>
        internal static void SetButtonCondition(this Page page, FieldCondition value)
            => page.SetOptionalPropertyValue("ButtonCondition", value);

        #endregion

        #region FolderId
        // in Core.Models.Form of Forms 9
        // public Guid? FolderId { get; set; }

        internal static Guid? GetFolderId(this Form form)
            => form.GetOptionalPropertyValue<Guid?>("FolderId", null);

        /// <summary>
        /// Uses a nullable Guid on both sides; the getter's fallback is null, which is also what a
        /// form outside any folder would carry.
        /// </summary>
        internal static void SetFolderId(this Form form, Guid? value)
            => form.SetOptionalPropertyValue("FolderId", value);
        #endregion

        #region Folder

        /// <summary>
        /// Type.GetType with an assembly-qualified name returns null rather than throwing when the
        /// type isn't in the loaded Forms assembly.
        /// </summary>
        private static Type GetFolderType()
            => Type.GetType("Umbraco.Forms.Core.Models.Folder, Umbraco.Forms.Core");        

        /// <summary>
        /// Each folder accessor takes a plain object because the folder type is only known at run
        /// time; the explicit casts throw if the object is not a folder or the property has another
        /// type.
        /// </summary>
        internal static Guid GetFolderId(this object folder) => (Guid)folder.GetPropertyValue("Id");
        internal static string GetFolderName(this object folder) => (string)folder.GetPropertyValue("Name");
        internal static DateTime GetFolderCreated(this object folder) => (DateTime)folder.GetPropertyValue("Created");
        /// <summary>
        /// Casting to Guid? lets a null ParentId come through unchanged, while the Id, Name and
        /// Created casts above need a value of exactly their type.
        /// </summary>
        internal static Guid? GetFolderParentId(this object folder) => (Guid?)folder.GetPropertyValue("ParentId");

        /// <summary>
        /// Builds a folder with the parameterless constructor of the type resolved by name, ready
        /// for the SetFolder* calls below to fill in.
        /// </summary>
        internal static object CreateNewFolder() => Activator.CreateInstance(GetFolderType());

        /// <summary>
        /// These four copy one member each from the artifact onto a folder object made by
        /// CreateNewFolder or fetched by GetFolder, with the artifact as the extension receiver and
        /// the folder as the target.
        /// </summary>
        internal static void SetFolderId(this FolderArtifact source, object target) => target.SetPropertyValue("Id", source.Id);
        internal static void SetFolderName(this FolderArtifact source, object target) => target.SetPropertyValue("Name", source.Name);
        internal static void SetFolderCreated(this FolderArtifact source, object target) => target.SetPropertyValue("Created", source.Created);
        internal static void SetFolderParentId(this FolderArtifact source, object target) => target.SetPropertyValue("ParentId", source.ParentId);
        #endregion

        #region Workflow

        /// <summary>
        /// Reads through a compiled delegate cached in WorkflowIdGetter, so the reflection lookup
        /// runs on first use only and later calls cost a delegate invocation.
        /// </summary>
        internal static Guid GetId(this IWorkflow workflow) => WorkflowIdGetter.Value(workflow);

        internal static void SetId(this IWorkflow workflow, Guid id) => WorkflowIdSetter.Value(workflow, id);

        internal static string GetName(this IWorkflow workflow) => WorkflowNameGetter.Value(workflow);

        internal static void SetName(this IWorkflow workflow, string name) => WorkflowNameSetter.Value(workflow, name);

        // in Core.Models.IWorkflow of Forms 9
        // public bool IsMandatory { get; set; }

        internal static bool GetIsMandatory(this IWorkflow workflow)
            => workflow.GetOptionalPropertyValue("IsMandatory", false);

        /// <summary>
        /// Pairs with GetIsMandatory, whose fallback is false, so on a release without the property
        /// a workflow reads as not mandatory.
        /// </summary>
        internal static void SetIsMandatory(this IWorkflow workflow, bool value)
            => workflow.SetOptionalPropertyValue("IsMandatory", value);

        // in Core.Models.IWorkflow of Forms 9
        // public FieldCondition Condition { get; set; }

        internal static FieldCondition GetCondition(this IWorkflow workflow)
            => workflow.GetOptionalPropertyValue<FieldCondition>("Condition", null);

        /// <summary>
        /// Pairs with GetCondition, whose fallback is null.
        /// </summary>
        internal static void SetCondition(this IWorkflow workflow, FieldCondition value)
            => workflow.SetOptionalPropertyValue("Condition", value);

        #endregion

        #region DataSource

        /// <summary>
        /// The data source Id and Name accessors follow the workflow pattern, each backed by its
        /// own lazy delegate field declared at the end of the class.
        /// </summary>
        internal static Guid GetId(this IFormDataSource formDataSource) => FormDataSourceIdGetter.Value(formDataSource);

        internal static void SetId(this IFormDataSource formDataSource, Guid id) => FormDataSourceIdSetter.Value(formDataSource, id);

        internal static string GetName(this IFormDataSource formDataSource) => FormDataSourceNameGetter.Value(formDataSource);

        internal static void SetName(this IFormDataSource formDataSource, string name) => FormDataSourceNameSetter.Value(formDataSource, name);

        #endregion

        #region FieldPreValueSource

        internal static Guid GetId(this IFieldPreValueSource fieldPrevalueSource) => FieldPrevalueSourceIdGetter.Value(fieldPrevalueSource);

        internal static void SetId(this IFieldPreValueSource fieldPrevalueSource, Guid id) => FieldPrevalueSourceIdSetter.Value(fieldPrevalueSource, id);

        internal static string GetName(this IFieldPreValueSource fieldPrevalueSource) => FieldPrevalueSourceNameGetter.Value(fieldPrevalueSource);

        /// <summary>
        /// Unlike the other setters this one extends the concrete FieldPreValueSource, because
        /// FieldPrevalueSourceNameSetter is built for that class; an IFieldPreValueSource typed
        /// variable has to be cast before calling it.
        /// </summary>
        internal static void SetName(this FieldPreValueSource fieldPrevalueSource, string name) => FieldPrevalueSourceNameSetter.Value(fieldPrevalueSource, name);

        // in Core.Models.PreValue of Forms <= 9
        // public string Caption { get; set; }

        /// <summary>
        /// Get a prevalue and caption from a prevalue model, if present.
        /// </summary>
        internal static string GetPrevalueWithCaption(PreValue preValue)
        {
            // The fallback is an empty string, so a release without Caption ends up on the
            // plain-value branch below.
            string caption = preValue.GetOptionalPropertyValue("Caption", string.Empty);

            // Example: Value "red" with caption "Red colour" gives "red|Red colour"; with a
            // caption of "", null or only spaces the result is just "red".
            return string.IsNullOrWhiteSpace(caption) ? preValue.Value : $"{preValue.Value}|{caption}";
        }

        #endregion

        #region FormService compatibility

        /// <summary>
        /// Picks the Get overload whose only parameter is exactly Guid, then casts the returned
        /// object to Form.
        /// </summary>
        internal static Form GetViaVersionCompatiblity(this IFormService service, Guid id)
            => (Form)service.CallMethod("Get", WhereSingleParameterIsOfType(typeof(Guid)), id);

        /// <summary>
        /// The parameterless Get overload returns all forms; the cast requires the returned object
        /// to implement IEnumerable&lt;Form&gt;.
        /// </summary>
        internal static IEnumerable<Form> GetViaVersionCompatiblity(this IFormService service)
            => (IEnumerable<Form>)service.CallMethod("Get", WhereNumberOfParametersIs(0));

        /// <summary>
        /// SingleOrDefault yields null when no overload has that many parameters and throws when
        /// more than one does, so the filter has to leave at most one candidate.
        /// </summary>
        private static Func<IEnumerable<MethodInfo>, MethodInfo> WhereNumberOfParametersIs(int numberOfParameters) =>
            y => y.SingleOrDefault(x => x.GetParameters().Length == numberOfParameters);

        /// <summary>
        /// Matches only overloads with exactly one parameter whose type equals the given type; a
        /// parameter of a base type or interface does not match, so the type passed in must be the
        /// declared parameter type.
        /// </summary>
        private static Func<IEnumerable<MethodInfo>, MethodInfo> WhereSingleParameterIsOfType(Type type) =>
            y => y.SingleOrDefault(x => x.GetParameters().Count() == 1 && x.GetParameters().FirstOrDefault(p => p.ParameterType == type) != null);

        /// <summary>
        /// Update and Insert are selected by the exact Form parameter type and the returned object
        /// is cast back to Form.
        /// </summary>
        internal static Form UpdateViaVersionCompatiblity(this IFormService service, Form item)
            => (Form)service.CallMethod("Update", WhereSingleParameterIsOfType(typeof(Form)), item);

        internal static Form InsertViaVersionCompatiblity(this IFormService service, Form item)
            => (Form)service.CallMethod("Insert", WhereSingleParameterIsOfType(typeof(Form)), item);


        /// <summary>
        /// Attaches the handler to the service event named "Created" through the generic event
        /// helper, with FormEventArgs as the event argument type; Saved and Deleted below differ
        /// only in the event name.
        /// </summary>
        internal static void AddCreatedEventHandler(this IFormService service, Action<object, FormEventArgs> handler)
            => service.AddEventHandler<IFormService, FormEventArgs>("Created", handler);

        internal static void AddSavedEventHandler(this IFormService service, Action<object, FormEventArgs> handler)
            => service.AddEventHandler<IFormService, FormEventArgs>("Saved", handler);

        internal static void AddDeletedEventHandler(this IFormService service, Action<object, FormEventArgs> handler)
            => service.AddEventHandler<IFormService, FormEventArgs>("Deleted", handler);

        #endregion FormService compatibility

        #region DataSourceService compatibility

        /// <summary>
        /// Same overload selection as the form service, but results are cast to FormDataSource, so
        /// the Guid overload must return that concrete class.
        /// </summary>
        internal static FormDataSource GetViaVersionCompatiblity(this IDataSourceService service, Guid id)
            => (FormDataSource)service.CallMethod("Get", WhereSingleParameterIsOfType(typeof(Guid)), id);

        /// <summary>
        /// The list overload is cast to IEnumerable&lt;IFormDataSource&gt;, the interface rather
        /// than the concrete class used by the single-item calls.
        /// </summary>
        internal static IEnumerable<IFormDataSource> GetViaVersionCompatiblity(this IDataSourceService service)
            => (IEnumerable<IFormDataSource>)service.CallMethod("Get", WhereNumberOfParametersIs(0));

        internal static FormDataSource UpdateViaVersionCompatiblity(this IDataSourceService service, FormDataSource item)
            => (FormDataSource)service.CallMethod("Update", WhereSingleParameterIsOfType(typeof(FormDataSource)), item);

        internal static FormDataSource InsertViaVersionCompatiblity(this IDataSourceService service, FormDataSource item)
            => (FormDataSource)service.CallMethod("Insert", WhereSingleParameterIsOfType(typeof(FormDataSource)), item);


        internal static void AddCreatedEventHandler(this IDataSourceService service, Action<object, FormDataSourceEventArgs> handler)
            => service.AddEventHandler<IDataSourceService, FormDataSourceEventArgs>("Created", handler);

        internal static void AddSavedEventHandler(this IDataSourceService service, Action<object, FormDataSourceEventArgs> handler)
            => service.AddEventHandler<IDataSourceService, FormDataSourceEventArgs>("Saved", handler);

        internal static void AddDeletedEventHandler(this IDataSourceService service, Action<object, FormDataSourceEventArgs> handler)
            => service.AddEventHandler<IDataSourceService, FormDataSourceEventArgs>("Deleted", handler);

        #endregion DataSourceService compatibility

        #region PrevalueSourceService compatibility

        /// <summary>
        /// Prevalue source calls use the interface type IFieldPreValueSource both for the parameter
        /// filter and for the cast of the result.
        /// </summary>
        internal static IFieldPreValueSource GetViaVersionCompatiblity(this IPrevalueSourceService service, Guid id)
            => (IFieldPreValueSource)service.CallMethod("Get", WhereSingleParameterIsOfType(typeof(Guid)), id);

        internal static IEnumerable<IFieldPreValueSource> GetViaVersionCompatiblity(this IPrevalueSourceService service)
            => (IEnumerable<IFieldPreValueSource>) service.CallMethod("Get", WhereNumberOfParametersIs(0));

        /// <summary>
        /// The filter looks for a parameter declared as IFieldPreValueSource itself, not a class
        /// implementing it.
        /// </summary>
        internal static IFieldPreValueSource UpdateViaVersionCompatiblity(this IPrevalueSourceService service, IFieldPreValueSource item)
            => (IFieldPreValueSource)service.CallMethod("Update", WhereSingleParameterIsOfType(typeof(IFieldPreValueSource)), item);

        internal static IFieldPreValueSource InsertViaVersionCompatiblity(this IPrevalueSourceService service, IFieldPreValueSource item)
            => (IFieldPreValueSource)service.CallMethod("Insert", WhereSingleParameterIsOfType(typeof(IFieldPreValueSource)), item);


        /// <summary>
        /// Event names and the helper match the form and data source services, with
        /// FieldPreValueSourceEventArgs as the argument type.
        /// </summary>
        internal static void AddCreatedEventHandler(this IPrevalueSourceService service, Action<object, FieldPreValueSourceEventArgs> handler)
            => service.AddEventHandler<IPrevalueSourceService, FieldPreValueSourceEventArgs>("Created", handler);

        internal static void AddSavedEventHandler(this IPrevalueSourceService service, Action<object, FieldPreValueSourceEventArgs> handler)
            => service.AddEventHandler<IPrevalueSourceService, FieldPreValueSourceEventArgs>("Saved", handler);

        internal static void AddDeletedEventHandler(this IPrevalueSourceService service, Action<object, FieldPreValueSourceEventArgs> handler)
            => service.AddEventHandler<IPrevalueSourceService, FieldPreValueSourceEventArgs>("Deleted", handler);

        #endregion PrevalueSourceService compatibility

        #region WorkflowServices compatibility

        /// <summary>
        /// Only event registration is provided for the workflow services; workflow Id, Name and
        /// other members go through the accessors further up.
        /// </summary>
        internal static void AddCreatedEventHandler(this IWorkflowServices service, Action<object, WorkflowEventArgs> handler)
            => service.AddEventHandler<IWorkflowServices, WorkflowEventArgs>("Created", handler);

        internal static void AddSavedEventHandler(this IWorkflowServices service, Action<object, WorkflowEventArgs> handler)
            => service.AddEventHandler<IWorkflowServices, WorkflowEventArgs>("Saved", handler);

        internal static void AddDeletedEventHandler(this IWorkflowServices service, Action<object, WorkflowEventArgs> handler)
            => service.AddEventHandler<IWorkflowServices, WorkflowEventArgs>("Deleted", handler);

        #endregion WorkflowServices compatibility

        /// <summary>
        /// Both public entry points take a specific component class and forward to the shared
        /// generic method, so callers can't pass an arbitrary IComponent.
        /// </summary>
        internal static void AddFolderEventHandlersForDiskService(FormsDiskServiceDbComponent formsDiskServiceDbComponent, Dictionary<string, string> eventMethodMap)
            => AddFolderEventHandlersForComponent(formsDiskServiceDbComponent, eventMethodMap);

        internal static void AddFolderEventHandlersForSignatureService(SignatureRefresherDbComponent signatureRefresherDbComponent, Dictionary<string, string> eventMethodMap)
            => AddFolderEventHandlersForComponent(signatureRefresherDbComponent, eventMethodMap);

        /// <summary>
        /// Each entry in eventMethodMap pairs an event name on the folder service (key) with the
        /// name of a method on the component (value) that produces the handler for that event.
        /// </summary>
        private static void AddFolderEventHandlersForComponent<T> (T component, Dictionary<string, string> eventMethodMap) where T : IComponent
        {
            // When the folder service type isn't in the loaded assembly, nothing is attached and
            // the method returns quietly.
            Type serviceType = GetFolderServiceType();
            if (serviceType == null)
            {
                return;
            }
            // The service instance comes from the MVC DependencyResolver, so that resolver must
            // already be configured when this runs.
            object service = DependencyResolver.Current.GetService(serviceType);
            Type eventType = GetFolderEventArgsType();

            // The event argument type is resolved once above and reused for every entry; each
            // entry yields a new handler object.
            foreach (var item in eventMethodMap)
            {
                // The handler object is whatever the component method returns, and its type is
                // only known at run time.
                object handler = CreateFolderEventAction(component, eventType, item.Value);
                ReflectionUtility.AddEventHandler(serviceType, eventType, service, item.Key, handler);
            }
        }

        /// <summary>
        /// Resolves the same folder types as AddFolderEventHandlersForComponent but hands each
        /// handler to the signature service's RegisterHandler instead of attaching it to the folder
        /// service event directly.
        /// </summary>
        internal static void RegisterFolderHandlersForSignatureService(SignatureRefresherDbComponent signatureRefresherDbComponent, ISignatureService signatureService, Dictionary<string, string> eventMethodMap)
        {
            Type serviceType = GetFolderServiceType();
            if (serviceType == null)
            {
                return;
            }            
            Type eventType = GetFolderEventArgsType();
            // Looks for a public instance generic RegisterHandler on the runtime type of the
            // signature service and closes it over the folder service type and the folder event
            // args type, in that order.
            MethodInfo registerHandlerMethodInfo = signatureService.GetType()
                .GetMethod("RegisterHandler", BindingFlags.Instance | BindingFlags.Public)
                .MakeGenericMethod(serviceType, eventType);

            foreach (var item in eventMethodMap)
            {
                object handler = CreateFolderEventAction(signatureRefresherDbComponent, eventType, item.Value);

                // Each call passes the event name and the handler built from the component method
                // named in the map value.
                registerHandlerMethodInfo.Invoke(signatureService, new object[] { item.Key, handler });
            }
        }

        /// <summary>
        /// Finds a non-public instance generic method by name on the component's runtime type,
        /// closes it over the event args type and calls it with no arguments; the method's return
        /// value is the handler.
        /// </summary>
        private static object CreateFolderEventAction<TComponent>(TComponent component, Type eventArgsType, string methodName) where TComponent : IComponent
            => component.GetType()
                .GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic)
                .MakeGenericMethod(eventArgsType)
                .Invoke(component, default);

        /// <summary>
        /// Returns null when folders are not available; every folder helper below tests for that
        /// null before using the service.
        /// </summary>
        private static Type GetFolderServiceType()
            => Type.GetType("Umbraco.Forms.Core.Services.IFolderService, Umbraco.Forms.Core");

        private static Type GetFormServiceType()
            => Type.GetType("Umbraco.Forms.Core.Services.IFormService, Umbraco.Forms.Core");        

        /// <summary>
        /// Looked up by name like the service type, for use as the generic argument of the
        /// handler-producing methods and RegisterHandler.
        /// </summary>
        private static Type GetFolderEventArgsType()
            => Type.GetType("Umbraco.Forms.Core.FolderEventArgs, Umbraco.Forms.Core");

        /// <summary>
        /// Returns null when the folder service type can't be resolved; otherwise whatever the
        /// dependency resolver returns for it.
        /// </summary>
        private static object ResolveFolderService()
        {
            Type folderServiceType = GetFolderServiceType();
            if (folderServiceType == null)
            {
                return null;
            }

            return DependencyResolver.Current.GetService(folderServiceType);
        }

        /// <summary>
        /// Resolves the form service by type name as well, so form calls below go through
        /// CallMethod on an object rather than through the IFormService interface.
        /// </summary>
        private static object ResolveFormService()
        {
            Type formServiceType = GetFormServiceType();

            return DependencyResolver.Current.GetService(formServiceType);
        }

        /// <summary>
        /// Reads the Folder property from the event args and builds a forms-folder UDI from that
        /// folder's Id; the Id cast requires the event to carry a folder.
        /// </summary>
        internal static void GetFolderFromEvent(object e, out object folder, out GuidUdi folderUdi)
        {
            folder = e.GetPropertyValue("Folder");
            folderUdi = new GuidUdi("forms-folder", (Guid)folder.GetPropertyValue("Id"));
        }

        /// <summary>
        /// Uses the object overload of GetFolderId, so the entity has to be a folder object with a
        /// Guid Id.
        /// </summary>
        internal static GuidUdi GetFolderUdi(object entity)
            => new GuidUdi("forms-folder", GetFolderId(entity));

        /// <summary>
        /// Each folder list is turned into IEnumerable&lt;object&gt; with Cast, because the element
        /// type is only known at run time.
        /// </summary>
        internal static IEnumerable<object> GetFolders()
        {
            object service = ResolveFolderService();

            if (service == null)
            {
                return Enumerable.Empty<object>();
            }

            // Uses the parameterless Get overload, chosen by the zero-parameter filter.
            return ((IEnumerable)service.CallMethod("Get", WhereNumberOfParametersIs(0))).Cast<object>();
        }

        /// <summary>
        /// Calls GetAtRoot with no overload filter; an empty sequence is returned when folders are
        /// unsupported.
        /// </summary>
        internal static IEnumerable<object> GetFoldersAtRoot()
        {
            object service = ResolveFolderService();

            if (service == null)
            {
                return Enumerable.Empty<object>();
            }

            return ((IEnumerable)service.CallMethod("GetAtRoot")).Cast<object>();
        }

        /// <summary>
        /// Lists the direct child folders of one parent only; GetFormsDescendentFromFolder below
        /// walks deeper by calling GetChildren again for each child.
        /// </summary>
        internal static IEnumerable<object> GetFolderChildren(Guid parentId)
        {
            object service = ResolveFolderService();
            
            if (service == null)
            {
                 return Enumerable.Empty<object>();
            }

            return ((IEnumerable)service.CallMethod("GetChildren", parentId)).Cast<object>();
        }

        /// <summary>
        /// Uses the Guid overload of Get and returns its result untouched, so the caller gets null
        /// here both when the folder service is missing and whenever Get itself returns null.
        /// </summary>
        internal static object GetFolder(Guid id)
        {
            object service = ResolveFolderService();

            if (service == null)
            {
                return null;
            }

            return service.CallMethod("Get", WhereSingleParameterIsOfType(typeof(Guid)), id);
        }

        /// <summary>
        /// The overload is chosen by the runtime type of the folder object, which must equal the
        /// declared parameter type of Insert.
        /// </summary>
        internal static void InsertFolder(object folder)
        {
            object service = ResolveFolderService();

            if (service == null)
            {
                return;
            }

            service.CallMethod("Insert", WhereSingleParameterIsOfType(folder.GetType()), folder);
        }

        /// <summary>
        /// Same overload rule as InsertFolder, applied to Update.
        /// </summary>
        internal static void UpdateFolder(object folder)
        {
            object service = ResolveFolderService();

            if (service == null)
            {
                return;
            }

            service.CallMethod("Update", WhereSingleParameterIsOfType(folder.GetType()), folder);
        }

        internal static Guid? GetParentFolderIdForFolderId(Guid id)
        {
            object folder = GetFolder(id);

            // Null when no folder was returned; otherwise the folder's own ParentId, which may
            // itself be null.
            return folder == null ? (Guid?)null : GetFolderParentId(folder);
        }

        #region FormService Folder methods

        /// <summary>
        /// On a release without folder support the result is an empty list, even though the form
        /// service was resolved first.
        /// </summary>
        internal static IEnumerable<Form> GetFormsAtRoot()
        {
            var result = new List<Form>();
            object service = ResolveFormService();

            // The folder service check serves as the test for whether the form service offers
            // folder-based queries such as GetAtRoot.
            if (ResolveFolderService() == null)
            {
                return result;
            }

            result.AddRange((IEnumerable<Form>)service.CallMethod("GetAtRoot"));

            return result;
        }        

        /// <summary>
        /// Returns only the forms placed directly in the folder, with an empty list when folders
        /// are unsupported.
        /// </summary>
        internal static IEnumerable<Form> GetFormChildren(Guid folderId)
        {
            var result = new List<Form>();
            object service = ResolveFormService();

            if (ResolveFolderService() == null)
            {
                return result;
            }

            return (IEnumerable<Form>)service.CallMethod("GetFromFolder", folderId);
        }

        /// <summary>
        /// Gathers forms depth first: the folder's own forms, then for each child folder the forms
        /// from that child's whole subtree.
        /// </summary>
        internal static IEnumerable<Form> GetFormsDescendentFromFolder(Guid folderId)
        {
            var result = new List<Form>();
            object formService = ResolveFormService();
            object folderService = ResolveFolderService();
            if (folderService == null)
            {
                return result;
            }

            // Forms of the current folder are added before any child folder is visited, so parents
            // come before descendants in the result.
            result.AddRange((IEnumerable<Form>)formService.CallMethod("GetFromFolder", folderId));

            // Example: folder A holds form f1 and child folder B, and B holds f2; the call for A
            // adds f1, then recurses into B and adds f2, giving [f1, f2].
            foreach (var item in ((IEnumerable)folderService.CallMethod("GetChildren", folderId)).Cast<object>())
            {
                result.AddRange(GetFormsDescendentFromFolder(GetFolderId(item)));
            }

            return result;
        }
        #endregion FormService Folder methods

        #region Memberinfo getter/setter caches

        /// <summary>
        /// Each Lazy builds its delegate on first Value access and keeps it for the rest of the
        /// process; the default Lazy mode makes the first build thread-safe.
        /// </summary>
        private static readonly System.Lazy<Func<IWorkflow, Guid>> WorkflowIdGetter = new System.Lazy<Func<IWorkflow, Guid>>(() => ReflectionUtility.GetPropertyGetter<IWorkflow, Guid>("Id"));
        private static readonly System.Lazy<Action<IWorkflow, Guid>> WorkflowIdSetter = new System.Lazy<Action<IWorkflow, Guid>>(() => ReflectionUtility.GetPropertySetter<IWorkflow, Guid>("Id"));

        private static readonly System.Lazy<Func<IWorkflow, string>> WorkflowNameGetter = new System.Lazy<Func<IWorkflow, string>>(() => ReflectionUtility.GetPropertyGetter<IWorkflow, string>("Name"));
        private static readonly System.Lazy<Action<IWorkflow, string>> WorkflowNameSetter = new System.Lazy<Action<IWorkflow, string>>(() => ReflectionUtility.GetPropertySetter<IWorkflow, string>("Name"));

        private static readonly System.Lazy<Func<IFormDataSource, Guid>> FormDataSourceIdGetter = new System.Lazy<Func<IFormDataSource, Guid>>(() => ReflectionUtility.GetPropertyGetter<IFormDataSource, Guid>("Id"));
        private static readonly System.Lazy<Action<IFormDataSource, Guid>> FormDataSourceIdSetter = new System.Lazy<Action<IFormDataSource, Guid>>(() => ReflectionUtility.GetPropertySetter<IFormDataSource, Guid>("Id"));

        private static readonly System.Lazy<Func<IFormDataSource, string>> FormDataSourceNameGetter = new System.Lazy<Func<IFormDataSource, string>>(() => ReflectionUtility.GetPropertyGetter<IFormDataSource, string>("Name"));
        private static readonly System.Lazy<Action<IFormDataSource, string>> FormDataSourceNameSetter = new System.Lazy<Action<IFormDataSource, string>>(() => ReflectionUtility.GetPropertySetter<IFormDataSource, string>("Name"));

        private static readonly System.Lazy<Func<IFieldPreValueSource, Guid>> FieldPrevalueSourceIdGetter = new System.Lazy<Func<IFieldPreValueSource, Guid>>(() => ReflectionUtility.GetPropertyGetter<IFieldPreValueSource, Guid>("Id"));
        private static readonly System.Lazy<Action<IFieldPreValueSource, Guid>> FieldPrevalueSourceIdSetter = new System.Lazy<Action<IFieldPreValueSource, Guid>>(() => ReflectionUtility.GetPropertySetter<IFieldPreValueSource, Guid>("Id"));

        private static readonly System.Lazy<Func<IFieldPreValueSource, string>> FieldPrevalueSourceNameGetter = new System.Lazy<Func<IFieldPreValueSource, string>>(() => ReflectionUtility.GetPropertyGetter<IFieldPreValueSource, string>("Name"));
        /// <summary>
        /// This setter is typed on the concrete FieldPreValueSource while its getter uses
        /// IFieldPreValueSource, which is why the matching SetName extension only accepts the
        /// concrete class.
        /// </summary>
        private static readonly System.Lazy<Action<FieldPreValueSource, string>> FieldPrevalueSourceNameSetter = new System.Lazy<Action<FieldPreValueSource, string>>(() => ReflectionUtility.GetPropertySetter<FieldPreValueSource, string>("Name"));

        #endregion
    }
}
