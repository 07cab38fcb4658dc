// Stand-in for the host's forms add-on: the provider types (field types, workflow types, data source types, prevalue
// source types) and their collections, filled by a scan of the site's add-on assemblies.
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

    /// <summary>
    /// The add-on's own prevalue source type: the values of a text file of the site (setting "TextFile"), one a line.
    /// </summary>
    public class TextFilePreValueSourceType : FieldPreValueSourceType
    {
        public override Guid Id { get; } = new Guid("5f2d7a4c-8b61-4e0f-a3c9-1d6e8b2f7c40");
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
