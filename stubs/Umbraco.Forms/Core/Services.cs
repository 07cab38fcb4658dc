// Stand-in for the host's forms add-on: the database services of forms, workflows, data sources, prevalue sources
// and folders (table UFDefinitions of the CMS database), which raise Created, Saved and Deleted.
using System;
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Scoping;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Models;

namespace Umbraco.Forms.Core.Services
{
    public interface IFormService
    {
        event EventHandler<FormEventArgs> Created;
        event EventHandler<FormEventArgs> Saved;
        event EventHandler<FormEventArgs> Deleted;

        IEnumerable<Form> Get();

        /// <summary>
        /// Gets a form, or null when there is none with that id.
        /// </summary>
        Form Get(Guid id);

        IEnumerable<Form> GetAtRoot();

        IEnumerable<Form> GetFromFolder(Guid folderId);

        Form Insert(Form form);

        /// <summary>
        /// Updates a form; fails when there is none with its id.
        /// </summary>
        Form Update(Form form);

        void Delete(Form form);
    }

    public interface IWorkflowServices
    {
        event EventHandler<WorkflowEventArgs> Created;
        event EventHandler<WorkflowEventArgs> Saved;
        event EventHandler<WorkflowEventArgs> Deleted;

        /// <summary>
        /// Gets the workflows of a form, in their order.
        /// </summary>
        List<Workflow> Get(Form form);

        /// <summary>
        /// Adds workflows to a form.
        /// </summary>
        void Insert(Form form, List<Workflow> workflows);

        Workflow Update(Workflow workflow);

        /// <summary>
        /// Deletes every workflow of a form.
        /// </summary>
        void Delete(Form form);
    }

    public interface IDataSourceService
    {
        event EventHandler<FormDataSourceEventArgs> Created;
        event EventHandler<FormDataSourceEventArgs> Saved;
        event EventHandler<FormDataSourceEventArgs> Deleted;

        IEnumerable<IFormDataSource> Get();

        FormDataSource Get(Guid id);

        FormDataSource Insert(FormDataSource dataSource);

        FormDataSource Update(FormDataSource dataSource);

        void Delete(FormDataSource dataSource);
    }

    public interface IPrevalueSourceService
    {
        event EventHandler<FieldPreValueSourceEventArgs> Created;
        event EventHandler<FieldPreValueSourceEventArgs> Saved;
        event EventHandler<FieldPreValueSourceEventArgs> Deleted;

        IEnumerable<IFieldPreValueSource> Get();

        IFieldPreValueSource Get(Guid id);

        IFieldPreValueSource Insert(IFieldPreValueSource source);

        IFieldPreValueSource Update(IFieldPreValueSource source);

        void Delete(IFieldPreValueSource source);
    }

    public interface IFolderService
    {
        event EventHandler<FolderEventArgs> Created;
        event EventHandler<FolderEventArgs> Saved;
        event EventHandler<FolderEventArgs> Deleted;

        IEnumerable<Folder> Get();

        Folder Get(Guid id);

        IEnumerable<Folder> GetAtRoot();

        IEnumerable<Folder> GetChildren(Guid parentId);

        Folder Insert(Folder folder);

        Folder Update(Folder folder);

        void Delete(Folder folder);
    }

    public class FormService : IFormService
    {
        private readonly DatabaseStore<Form> _store;

        public FormService(IScopeProvider scopeProvider)
        {
            _store = new DatabaseStore<Form>(scopeProvider, "form", x => x.Id);
        }

        public event EventHandler<FormEventArgs> Created;
        public event EventHandler<FormEventArgs> Saved;
        public event EventHandler<FormEventArgs> Deleted;

        public IEnumerable<Form> Get() => _store.GetAll();

        public Form Get(Guid id) => _store.Get(id);

        public IEnumerable<Form> GetAtRoot() => _store.GetAll().Where(x => x.FolderId == null).ToList();

        public IEnumerable<Form> GetFromFolder(Guid folderId) => _store.GetAll().Where(x => x.FolderId == folderId).ToList();

        public Form Insert(Form form)
        {
            if (form.Id == Guid.Empty) form.Id = Guid.NewGuid();
            if (form.Created == default) form.Created = DateTime.Now;
            _store.Insert(form);
            Created?.Invoke(this, new FormEventArgs(form));
            return form;
        }

        public Form Update(Form form)
        {
            _store.Update(form);
            Saved?.Invoke(this, new FormEventArgs(form));
            return form;
        }

        public void Delete(Form form)
        {
            _store.Delete(form.Id);
            Deleted?.Invoke(this, new FormEventArgs(form));
        }
    }

    public class WorkflowServices : IWorkflowServices
    {
        private readonly DatabaseStore<Workflow> _store;

        public WorkflowServices(IScopeProvider scopeProvider)
        {
            _store = new DatabaseStore<Workflow>(scopeProvider, "workflow", x => x.Id);
        }

        public event EventHandler<WorkflowEventArgs> Created;
        public event EventHandler<WorkflowEventArgs> Saved;
        public event EventHandler<WorkflowEventArgs> Deleted;

        public List<Workflow> Get(Form form) => _store.GetAll().Where(x => x.Form == form.Id).OrderBy(x => x.SortOrder).ToList();

        public void Insert(Form form, List<Workflow> workflows)
        {
            foreach (var workflow in workflows)
            {
                if (workflow.Id == Guid.Empty) workflow.Id = Guid.NewGuid();
                workflow.Form = form.Id;
                _store.Insert(workflow);
                Created?.Invoke(this, new WorkflowEventArgs(workflow));
            }
        }

        public Workflow Update(Workflow workflow)
        {
            _store.Update(workflow);
            Saved?.Invoke(this, new WorkflowEventArgs(workflow));
            return workflow;
        }

        public void Delete(Form form)
        {
            foreach (var workflow in Get(form))
            {
                _store.Delete(workflow.Id);
                Deleted?.Invoke(this, new WorkflowEventArgs(workflow));
            }
        }
    }

    public class DataSourceService : IDataSourceService
    {
        private readonly DatabaseStore<FormDataSource> _store;

        public DataSourceService(IScopeProvider scopeProvider)
        {
            _store = new DatabaseStore<FormDataSource>(scopeProvider, "datasource", x => x.Id);
        }

        public event EventHandler<FormDataSourceEventArgs> Created;
        public event EventHandler<FormDataSourceEventArgs> Saved;
        public event EventHandler<FormDataSourceEventArgs> Deleted;

        public IEnumerable<IFormDataSource> Get() => _store.GetAll();

        public FormDataSource Get(Guid id) => _store.Get(id);

        public FormDataSource Insert(FormDataSource dataSource)
        {
            if (dataSource.Id == Guid.Empty) dataSource.Id = Guid.NewGuid();
            _store.Insert(dataSource);
            Created?.Invoke(this, new FormDataSourceEventArgs(dataSource));
            return dataSource;
        }

        public FormDataSource Update(FormDataSource dataSource)
        {
            _store.Update(dataSource);
            Saved?.Invoke(this, new FormDataSourceEventArgs(dataSource));
            return dataSource;
        }

        public void Delete(FormDataSource dataSource)
        {
            _store.Delete(dataSource.Id);
            Deleted?.Invoke(this, new FormDataSourceEventArgs(dataSource));
        }
    }

    public class PrevalueSourceService : IPrevalueSourceService
    {
        private readonly DatabaseStore<FieldPreValueSource> _store;

        public PrevalueSourceService(IScopeProvider scopeProvider)
        {
            _store = new DatabaseStore<FieldPreValueSource>(scopeProvider, "prevaluesource", x => x.Id);
        }

        public event EventHandler<FieldPreValueSourceEventArgs> Created;
        public event EventHandler<FieldPreValueSourceEventArgs> Saved;
        public event EventHandler<FieldPreValueSourceEventArgs> Deleted;

        public IEnumerable<IFieldPreValueSource> Get() => _store.GetAll();

        public IFieldPreValueSource Get(Guid id) => _store.Get(id);

        public IFieldPreValueSource Insert(IFieldPreValueSource source)
        {
            var item = (FieldPreValueSource) source;
            if (item.Id == Guid.Empty) item.Id = Guid.NewGuid();
            _store.Insert(item);
            Created?.Invoke(this, new FieldPreValueSourceEventArgs(item));
            return item;
        }

        public IFieldPreValueSource Update(IFieldPreValueSource source)
        {
            var item = (FieldPreValueSource) source;
            _store.Update(item);
            Saved?.Invoke(this, new FieldPreValueSourceEventArgs(item));
            return item;
        }

        public void Delete(IFieldPreValueSource source)
        {
            var item = (FieldPreValueSource) source;
            _store.Delete(item.Id);
            Deleted?.Invoke(this, new FieldPreValueSourceEventArgs(item));
        }
    }

    public class FolderService : IFolderService
    {
        private readonly DatabaseStore<Folder> _store;

        public FolderService(IScopeProvider scopeProvider)
        {
            _store = new DatabaseStore<Folder>(scopeProvider, "folder", x => x.Id);
        }

        public event EventHandler<FolderEventArgs> Created;
        public event EventHandler<FolderEventArgs> Saved;
        public event EventHandler<FolderEventArgs> Deleted;

        public IEnumerable<Folder> Get() => _store.GetAll();

        public Folder Get(Guid id) => _store.Get(id);

        public IEnumerable<Folder> GetAtRoot() => _store.GetAll().Where(x => x.ParentId == null).ToList();

        public IEnumerable<Folder> GetChildren(Guid parentId) => _store.GetAll().Where(x => x.ParentId == parentId).ToList();

        public Folder Insert(Folder folder)
        {
            if (folder.Id == Guid.Empty) folder.Id = Guid.NewGuid();
            if (folder.Created == default) folder.Created = DateTime.Now;
            _store.Insert(folder);
            Created?.Invoke(this, new FolderEventArgs(folder));
            return folder;
        }

        public Folder Update(Folder folder)
        {
            _store.Update(folder);
            Saved?.Invoke(this, new FolderEventArgs(folder));
            return folder;
        }

        public void Delete(Folder folder)
        {
            _store.Delete(folder.Id);
            Deleted?.Invoke(this, new FolderEventArgs(folder));
        }
    }
}
