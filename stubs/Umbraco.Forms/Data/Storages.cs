// Stand-in for the host's forms add-on: the file storages of forms, workflows, data sources and prevalue sources
// (JSON files under App_Data/UmbracoForms/Data), which raise Created, Saved and Deleted.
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

        void DeleteForm(Form form);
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

        Workflow InsertWorkflow(Workflow workflow);

        /// <summary>
        /// Saves a workflow, that is kept already or not.
        /// </summary>
        Workflow UpdateWorkflow(Workflow workflow);

        void DeleteWorkflow(Workflow workflow);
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

        FormDataSource InsertDataSource(FormDataSource dataSource);

        FormDataSource UpdateDataSource(FormDataSource dataSource);

        void DeleteDataSource(FormDataSource dataSource);
    }

    public interface IPrevalueSourceStorage
    {
        event EventHandler<FieldPreValueSourceEventArgs> Created;
        event EventHandler<FieldPreValueSourceEventArgs> Saved;
        event EventHandler<FieldPreValueSourceEventArgs> Deleted;

        IEnumerable<FieldPreValueSource> GetAll();

        IEnumerable<FieldPreValueSource> GetAllPrevalueSources();

        FieldPreValueSource GetPrevalueSource(Guid id);

        FieldPreValueSource InsertPreValueSource(FieldPreValueSource source);

        FieldPreValueSource UpdatePreValueSource(FieldPreValueSource source);

        void DeletePreValueSource(FieldPreValueSource source);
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

        public void DeleteForm(Form form)
        {
            _store.Delete(form.Id);
            Deleted?.Invoke(this, new FormEventArgs(form));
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

        public Workflow InsertWorkflow(Workflow workflow)
        {
            if (workflow.Id == Guid.Empty) workflow.Id = Guid.NewGuid();
            _store.Save(workflow);
            Created?.Invoke(this, new WorkflowEventArgs(workflow));
            return workflow;
        }

        public Workflow UpdateWorkflow(Workflow workflow)
        {
            _store.Save(workflow);
            Saved?.Invoke(this, new WorkflowEventArgs(workflow));
            return workflow;
        }

        public void DeleteWorkflow(Workflow workflow)
        {
            _store.Delete(workflow.Id);
            Deleted?.Invoke(this, new WorkflowEventArgs(workflow));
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

        public FormDataSource InsertDataSource(FormDataSource dataSource)
        {
            if (dataSource.Id == Guid.Empty) dataSource.Id = Guid.NewGuid();
            _store.Save(dataSource);
            Created?.Invoke(this, new FormDataSourceEventArgs(dataSource));
            return dataSource;
        }

        public FormDataSource UpdateDataSource(FormDataSource dataSource)
        {
            _store.Save(dataSource);
            Saved?.Invoke(this, new FormDataSourceEventArgs(dataSource));
            return dataSource;
        }

        public void DeleteDataSource(FormDataSource dataSource)
        {
            _store.Delete(dataSource.Id);
            Deleted?.Invoke(this, new FormDataSourceEventArgs(dataSource));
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

        public FieldPreValueSource InsertPreValueSource(FieldPreValueSource source)
        {
            if (source.Id == Guid.Empty) source.Id = Guid.NewGuid();
            _store.Save(source);
            Created?.Invoke(this, new FieldPreValueSourceEventArgs(source));
            return source;
        }

        public FieldPreValueSource UpdatePreValueSource(FieldPreValueSource source)
        {
            _store.Save(source);
            Saved?.Invoke(this, new FieldPreValueSourceEventArgs(source));
            return source;
        }

        public void DeletePreValueSource(FieldPreValueSource source)
        {
            _store.Delete(source.Id);
            Deleted?.Invoke(this, new FieldPreValueSourceEventArgs(source));
        }
    }
}
