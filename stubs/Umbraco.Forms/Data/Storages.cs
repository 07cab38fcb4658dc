// Stand-in for the host's forms add-on: the file storages of forms, workflows, data sources and prevalue sources
// (JSON files under App_Data/UmbracoForms/Data), which raise Created on a new form and Saved; the add-on also subscribes
// to Deleted, which nothing that it calls raises.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Data.Storage;
using Umbraco.Forms.Core.Models;

namespace Umbraco.Forms.Core.Data.Storage
{
    public interface IFormStorage
    {
        event EventHandler<FormEventArgs> Created;
        event EventHandler<FormEventArgs> Saved;
        event EventHandler<FormEventArgs> Deleted;

        IEnumerable<Form> GetAll();

        IEnumerable<Form> GetAllForms();

        /// <summary>
        /// Gets a form, or null when there is none with that id.
        /// </summary>
        Form GetForm(Guid id);

        Form InsertForm(Form form);

        Form UpdateForm(Form form);
    }

    public interface IWorkflowStorage
    {
        event EventHandler<WorkflowEventArgs> Created;
        event EventHandler<WorkflowEventArgs> Saved;
        event EventHandler<WorkflowEventArgs> Deleted;

        /// <summary>
        /// Gets the workflows of a form.
        /// </summary>
        IEnumerable<Workflow> GetAllWorkFlows(Form form);

        Workflow GetWorkflow(Guid id);

        /// <summary>
        /// Saves a workflow, that is kept already or not.
        /// </summary>
        Workflow UpdateWorkflow(Workflow workflow);
    }
}

namespace Umbraco.Forms.Data.Storage
{
    public interface IDataSourceStorage
    {
        event EventHandler<FormDataSourceEventArgs> Created;
        event EventHandler<FormDataSourceEventArgs> Saved;
        event EventHandler<FormDataSourceEventArgs> Deleted;

        IEnumerable<FormDataSource> GetAll();

        IEnumerable<FormDataSource> GetAllDataSources();

        FormDataSource GetDataSource(Guid id);

        FormDataSource UpdateDataSource(FormDataSource dataSource);
    }

    public interface IPrevalueSourceStorage
    {
        event EventHandler<FieldPreValueSourceEventArgs> Created;
        event EventHandler<FieldPreValueSourceEventArgs> Saved;
        event EventHandler<FieldPreValueSourceEventArgs> Deleted;

        IEnumerable<FieldPreValueSource> GetAll();

        IEnumerable<FieldPreValueSource> GetAllPrevalueSources();

        FieldPreValueSource GetPrevalueSource(Guid id);

        FieldPreValueSource UpdatePreValueSource(FieldPreValueSource source);
    }

    public class FormStorage : IFormStorage
    {
        private readonly JsonFileStore<Form> _store = new JsonFileStore<Form>("forms", x => x.Id);

        public event EventHandler<FormEventArgs> Created;
        public event EventHandler<FormEventArgs> Saved;
        public event EventHandler<FormEventArgs> Deleted;

        public IEnumerable<Form> GetAll() => _store.GetAll();

        public IEnumerable<Form> GetAllForms() => _store.GetAll();

        public Form GetForm(Guid id) => _store.Get(id);

        public Form InsertForm(Form form)
        {
            if (form.Id == Guid.Empty) form.Id = Guid.NewGuid();
            if (form.Created == default) form.Created = DateTime.Now;
            _store.Save(form);
            Created?.Invoke(this, new FormEventArgs(form));
            return form;
        }

        public Form UpdateForm(Form form)
        {
            _store.Save(form);
            Saved?.Invoke(this, new FormEventArgs(form));
            return form;
        }
    }

    public class WorkflowStorage : IWorkflowStorage
    {
        private readonly JsonFileStore<Workflow> _store = new JsonFileStore<Workflow>("workflows", x => x.Id);

        public event EventHandler<WorkflowEventArgs> Created;
        public event EventHandler<WorkflowEventArgs> Saved;
        public event EventHandler<WorkflowEventArgs> Deleted;

        public IEnumerable<Workflow> GetAllWorkFlows(Form form)
            => _store.GetAll().Where(x => x.Form == form.Id).OrderBy(x => x.SortOrder).ToList();

        public Workflow GetWorkflow(Guid id) => _store.Get(id);

        public Workflow UpdateWorkflow(Workflow workflow)
        {
            _store.Save(workflow);
            Saved?.Invoke(this, new WorkflowEventArgs(workflow));
            return workflow;
        }
    }

    public class DataSourceStorage : IDataSourceStorage
    {
        private readonly JsonFileStore<FormDataSource> _store = new JsonFileStore<FormDataSource>("datasources", x => x.Id);

        public event EventHandler<FormDataSourceEventArgs> Created;
        public event EventHandler<FormDataSourceEventArgs> Saved;
        public event EventHandler<FormDataSourceEventArgs> Deleted;

        public IEnumerable<FormDataSource> GetAll() => _store.GetAll();

        public IEnumerable<FormDataSource> GetAllDataSources() => _store.GetAll();

        public FormDataSource GetDataSource(Guid id) => _store.Get(id);

        public FormDataSource UpdateDataSource(FormDataSource dataSource)
        {
            _store.Save(dataSource);
            Saved?.Invoke(this, new FormDataSourceEventArgs(dataSource));
            return dataSource;
        }
    }

    public class PrevalueSourceStorage : IPrevalueSourceStorage
    {
        private readonly JsonFileStore<FieldPreValueSource> _store = new JsonFileStore<FieldPreValueSource>("prevaluesources", x => x.Id);

        public event EventHandler<FieldPreValueSourceEventArgs> Created;
        public event EventHandler<FieldPreValueSourceEventArgs> Saved;
        public event EventHandler<FieldPreValueSourceEventArgs> Deleted;

        public IEnumerable<FieldPreValueSource> GetAll() => _store.GetAll();

        public IEnumerable<FieldPreValueSource> GetAllPrevalueSources() => _store.GetAll();

        public FieldPreValueSource GetPrevalueSource(Guid id) => _store.Get(id);

        public FieldPreValueSource UpdatePreValueSource(FieldPreValueSource source)
        {
            _store.Save(source);
            Saved?.Invoke(this, new FieldPreValueSourceEventArgs(source));
            return source;
        }
    }
}
