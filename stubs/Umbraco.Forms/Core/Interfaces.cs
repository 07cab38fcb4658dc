// Stand-in for the host's forms add-on: workflows, data sources and prevalue sources, and the arguments of the events
// that its storages and services raise.
using System;
using System.Collections.Generic;
using Umbraco.Forms.Core.Data.Helpers;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Models;

namespace Umbraco.Forms.Core.Interfaces
{
    /// <summary>
    /// A workflow of a form.
    /// </summary>
    public interface IWorkflow
    {
        /// <summary>
        /// Gets or sets the id of the form of the workflow.
        /// </summary>
        Guid Form { get; set; }

        bool Active { get; set; }

        Guid WorkflowTypeId { get; set; }

        FormState ExecutesOn { get; set; }

        Dictionary<string, string> Settings { get; set; }

        int SortOrder { get; set; }
    }

    /// <summary>
    /// A data source, that forms can be bound to.
    /// </summary>
    public interface IFormDataSource
    {
        Guid FormDataSourceTypeId { get; set; }

        Dictionary<string, string> Settings { get; set; }

        bool Valid { get; set; }
    }

    /// <summary>
    /// A source of prevalues for the fields of forms.
    /// </summary>
    public interface IFieldPreValueSource
    {
        Guid FieldPreValueSourceTypeId { get; set; }

        Dictionary<string, string> Settings { get; set; }
    }
}

namespace Umbraco.Forms.Core
{
    public class FormDataSource : IFormDataSource
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid FormDataSourceTypeId { get; set; }

        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

        public bool Valid { get; set; }
    }

    public class FieldPreValueSource : IFieldPreValueSource
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid FieldPreValueSourceTypeId { get; set; }

        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
    }

    public class FormEventArgs : EventArgs
    {
        public FormEventArgs(Form form) => Form = form;

        public Form Form { get; }
    }

    public class WorkflowEventArgs : EventArgs
    {
        public WorkflowEventArgs(Workflow workflow) => Workflow = workflow;

        public Workflow Workflow { get; }
    }

    public class FormDataSourceEventArgs : EventArgs
    {
        public FormDataSourceEventArgs(FormDataSource formDataSource) => FormDataSource = formDataSource;

        public FormDataSource FormDataSource { get; }
    }

    public class FieldPreValueSourceEventArgs : EventArgs
    {
        public FieldPreValueSourceEventArgs(FieldPreValueSource fieldPreValueSource) => FieldPreValueSource = fieldPreValueSource;

        public FieldPreValueSource FieldPreValueSource { get; }
    }

    public class FolderEventArgs : EventArgs
    {
        public FolderEventArgs(Folder folder) => Folder = folder;

        public Folder Folder { get; }
    }
}
