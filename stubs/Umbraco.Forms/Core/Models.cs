// Stand-in for the host's forms add-on: the definitions it keeps (forms with their pages, field sets and fields,
// workflows, folders) as the deploy add-on reads and writes them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Umbraco.Forms.Core.Data.Helpers;
using Umbraco.Forms.Core.Enums;
using Umbraco.Forms.Core.Interfaces;

namespace Umbraco.Forms.Core.Models
{
    /// <summary>
    /// A form.
    /// </summary>
    public class Form
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the folder that holds the form, or null at the root.
        /// </summary>
        public Guid? FolderId { get; set; }

        public List<Page> Pages { get; set; } = new List<Page>();

        public FormFieldIndication FieldIndicationType { get; set; }

        public string Indicator { get; set; }

        public bool ShowValidationSummary { get; set; }

        public bool HideFieldValidation { get; set; }

        public string RequiredErrorMessage { get; set; }

        public string InvalidErrorMessage { get; set; }

        public string MessageOnSubmit { get; set; }

        /// <summary>
        /// Gets or sets the id of the document shown after a submit, 0 for none.
        /// </summary>
        public int GoToPageOnSubmit { get; set; }

        public string XPathOnSubmit { get; set; }

        public bool ManualApproval { get; set; }

        public bool StoreRecordsLocally { get; set; }

        public string CssClass { get; set; }

        public bool DisableDefaultStylesheet { get; set; }

        public bool UseClientDependency { get; set; }

        /// <summary>
        /// Gets or sets the ids of the workflows of the form (file storage).
        /// </summary>
        public List<Guid> WorkflowIds { get; set; } = new List<Guid>();

        public FormDataSourceDefinition DataSource { get; set; }

        public string SubmitLabel { get; set; }

        public string NextLabel { get; set; }

        public string PrevLabel { get; set; }

        /// <summary>
        /// Gets the fields of every page, field set and container of the form.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Field> AllFields
            => (Pages ?? Enumerable.Empty<Page>())
                .SelectMany(p => p.FieldSets ?? Enumerable.Empty<FieldSet>())
                .SelectMany(s => s.Containers ?? Enumerable.Empty<FieldsetContainer>())
                .SelectMany(c => c.Fields ?? Enumerable.Empty<Field>());
    }

    public class Page
    {
        public Guid Id { get; set; }

        public Guid Form { get; set; }

        public string Caption { get; set; }

        public int SortOrder { get; set; }

        public List<FieldSet> FieldSets { get; set; } = new List<FieldSet>();

        /// <summary>
        /// Gets or sets the condition that shows the page's buttons.
        /// </summary>
        public FieldCondition ButtonCondition { get; set; }
    }

    public class FieldSet
    {
        public Guid Id { get; set; }

        public Guid Page { get; set; }

        public string Caption { get; set; }

        public int SortOrder { get; set; }

        public List<FieldsetContainer> Containers { get; set; } = new List<FieldsetContainer>();

        public FieldCondition Condition { get; set; }
    }

    public class FieldsetContainer
    {
        public string Caption { get; set; }

        public int Width { get; set; }

        public List<Field> Fields { get; set; } = new List<Field>();
    }

    public class Field
    {
        public Guid Id { get; set; }

        public string Alias { get; set; }

        public string Caption { get; set; }

        public string ToolTip { get; set; }

        public string Placeholder { get; set; }

        public string CssClass { get; set; }

        /// <summary>
        /// Gets or sets the field type (a provider of the add-on).
        /// </summary>
        public Guid FieldTypeId { get; set; }

        /// <summary>
        /// Gets or sets the prevalue source of the field, <see cref="Guid.Empty"/> for none.
        /// </summary>
        public Guid PreValueSourceId { get; set; }

        public object DataSourceFieldKey { get; set; }

        public bool Mandatory { get; set; }

        public string RegEx { get; set; }

        public string RequiredErrorMessage { get; set; }

        public string InvalidErrorMessage { get; set; }

        public FieldCondition Condition { get; set; }

        public IDictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

        public IEnumerable<string> PreValues { get; set; }

        public bool AllowMultipleFileUploads { get; set; }

        public bool ContainsSensitiveData { get; set; }
    }

    public class FieldCondition
    {
        public Guid Id { get; set; }

        public bool Enabled { get; set; }

        public FieldConditionActionType ActionType { get; set; }

        public FieldConditionLogicType LogicType { get; set; }

        public IEnumerable<FieldConditionRule> Rules { get; set; }
    }

    public class FieldConditionRule
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the field whose value the rule tests.
        /// </summary>
        public Guid Field { get; set; }

        public FieldConditionRuleOperator Operator { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// A workflow of a form.
    /// </summary>
    public class Workflow : IWorkflow
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid Form { get; set; }

        public bool Active { get; set; }

        public Guid WorkflowTypeId { get; set; }

        public FormState ExecutesOn { get; set; }

        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

        public int SortOrder { get; set; }

        public bool IsMandatory { get; set; }

        public FieldCondition Condition { get; set; }
    }

    /// <summary>
    /// A value of a prevalue source, with its caption.
    /// </summary>
    public class PreValue
    {
        public string Value { get; set; }

        public string Caption { get; set; }
    }

    /// <summary>
    /// A folder of forms.
    /// </summary>
    public class Folder
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the parent folder, or null at the root.
        /// </summary>
        public Guid? ParentId { get; set; }
    }
}
