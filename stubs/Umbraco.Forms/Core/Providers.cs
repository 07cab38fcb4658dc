// Stand-in for the host's forms add-on: the provider types (field types, workflow types, data source types, prevalue
// source types) and their collections, filled by a scan of the site's add-on assemblies; and the form picker that it gives
// the CMS as a property editor.
using System;
using System.Collections.Generic;
using Umbraco.Core.Composing;

namespace Umbraco.Forms.Core
{
    /// <summary>
    /// The base of the providers of the add-on: a type of field, workflow, data source or prevalue source.
    /// </summary>
    public abstract class ProviderBase : IDiscoverable
    {
        /// <summary>
        /// Gets the identifier of the provider, that definitions refer to.
        /// </summary>
        public abstract Guid Id { get; }
    }

    public abstract class FieldType : ProviderBase
    { }

    public abstract class WorkflowType : ProviderBase
    { }

    public abstract class FormDataSourceType : ProviderBase
    { }

    public abstract class FieldPreValueSourceType : ProviderBase
    { }

    // The add-on's own types of each kind, known here by their ids alone: nothing submits a form on this host.

    /// <summary>
    /// The add-on's own field type: a line of text.
    /// </summary>
    public class TextFieldType : FieldType
    {
        public override Guid Id { get; } = new Guid("03ce12c9-f6f4-479e-9d33-ca9d9194319c");
    }

    /// <summary>
    /// The add-on's own workflow type that saves a submitted form as a document below a root node (setting "RootNode",
    /// a document id), whose id the deploy add-on knows.
    /// </summary>
    public class SaveAsDocumentWorkflowType : WorkflowType
    {
        public override Guid Id { get; } = new Guid("89fb1e31-9f36-4e08-9d1b-af1180d340db");
    }

    /// <summary>
    /// The add-on's own data source type: a table of the site's database, whose columns a form's fields map.
    /// </summary>
    public class DatabaseTableDataSourceType : FormDataSourceType
    {
        public override Guid Id { get; } = new Guid("6451e982-3b3b-4c72-9b56-e5e1a56789d7");
    }

    /// <summary>
    /// The add-on's own prevalue source type: the values of a text file of the site (setting "TextFile"), one a line.
    /// </summary>
    public class TextFilePreValueSourceType : FieldPreValueSourceType
    {
        public override Guid Id { get; } = new Guid("5f2d7a4c-8b61-4e0f-a3c9-1d6e8b2f7c40");
    }
}

namespace Umbraco.Forms.Core.PropertyEditors
{
    /// <summary>
    /// The property editor that the add-on gives the CMS: a picker of a form, whose value is the form's id.
    /// </summary>
    public class FormPickerPropertyEditor : Umbraco.Core.PropertyEditors.DataEditor
    {
        public FormPickerPropertyEditor()
            : base("UmbracoForms.FormPicker", "Form Picker")
        { }
    }
}

namespace Umbraco.Forms.Core.Providers
{
    public class FieldCollection : BuilderCollectionBase<FieldType>
    {
        public FieldCollection(IEnumerable<FieldType> items) : base(items) { }
    }

    public class FieldCollectionBuilder : LazyCollectionBuilderBase<FieldCollectionBuilder, FieldCollection, FieldType>
    {
        protected override FieldCollectionBuilder This => this;
    }

    public class WorkflowCollection : BuilderCollectionBase<WorkflowType>
    {
        public WorkflowCollection(IEnumerable<WorkflowType> items) : base(items) { }
    }

    public class WorkflowCollectionBuilder : LazyCollectionBuilderBase<WorkflowCollectionBuilder, WorkflowCollection, WorkflowType>
    {
        protected override WorkflowCollectionBuilder This => this;
    }

    public class DataSourceCollection : BuilderCollectionBase<FormDataSourceType>
    {
        public DataSourceCollection(IEnumerable<FormDataSourceType> items) : base(items) { }
    }

    public class DataSourceCollectionBuilder : LazyCollectionBuilderBase<DataSourceCollectionBuilder, DataSourceCollection, FormDataSourceType>
    {
        protected override DataSourceCollectionBuilder This => this;
    }

    public class FieldPreValueSourceCollection : BuilderCollectionBase<FieldPreValueSourceType>
    {
        public FieldPreValueSourceCollection(IEnumerable<FieldPreValueSourceType> items) : base(items) { }
    }

    public class FieldPreValueSourceCollectionBuilder : LazyCollectionBuilderBase<FieldPreValueSourceCollectionBuilder, FieldPreValueSourceCollection, FieldPreValueSourceType>
    {
        protected override FieldPreValueSourceCollectionBuilder This => this;
    }
}
