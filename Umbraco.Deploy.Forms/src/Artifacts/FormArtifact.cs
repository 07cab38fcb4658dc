/*
 * Carries one form's definition as a deploy artifact keyed by a GuidUdi, shaped for Newtonsoft
 * JSON serialization. The layout is a tree of nested property bags: Pages hold FieldSets, which
 * hold FieldsetContainers, which hold Fields. Workflows, a data source definition and
 * FieldCondition rules hang off that tree. Key and Alias are read from the base artifact's Udi and
 * Name rather than stored. NumberOfFields is computed on each read by walking the tree.
 */
using System;
using System.Collections.Generic;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.Artifacts;
using Umbraco.Deploy.Checksums;
using Newtonsoft.Json;

namespace Umbraco.Deploy.Forms.Artifacts
{
    /// <summary>
    /// Represents a Form artifact.
    /// </summary>
    public sealed class FormArtifact : DeployArtifactBase<GuidUdi>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FormArtifact"/> class.
        /// </summary>
        public FormArtifact(GuidUdi udi, IEnumerable<ArtifactDependency> dependencies = null)
            : base(udi, dependencies)
        { }

        /// <summary>
        /// A getter over the Guid inside Udi. JsonIgnore keeps it from being written as its own
        /// JSON member, so its value always comes from Udi.
        /// </summary>
        [JsonIgnore]
        public Guid Key => Udi.Guid;

        /// <summary>
        /// Returns the base Name. It has no setter, so deserialization cannot give it a value
        /// separate from Name.
        /// </summary>
        public string Alias => Name;
        
        public DateTime Created { get; set; }

        public List<Page> Pages { get; set; }

        public Guid Id { get; set; }

        public FormFieldIndication FieldIndicationType { get; set; }

        public string Indicator { get; set; }

        public bool ShowValidationSummary { get; set; }

        public bool HideFieldValidation { get; set; }

        public string RequiredErrorMessage { get; set; }

        public string InvalidErrorMessage { get; set; }

        public string MessageOnSubmit { get; set; }

        /// <summary>
        /// Unlike the plain Guid ids elsewhere in this class, this is a GuidUdi, so it carries an
        /// entity type as well as a Guid.
        /// </summary>
        public GuidUdi GoToPageOnSubmit { get; set; }

        public string XPathOnSubmit { get; set; }

        public bool ManualApproval { get; set; }

        public bool StoreRecordsLocally { get; set; }

        public string CssClass { get; set; }

        public bool DisableDefaultStylesheet { get; set; }

        public bool UseClientDependency { get; set; }

        public List<Guid> WorkflowIds { get; set; }

        public FormDataSourceDefinition DataSource { get; set; }

        public string SubmitLabel { get; set; }

        public string NextLabel { get; set; }

        public string PrevLabel { get; set; }

        /// <summary>
        /// A Guid? so it may be null, unlike Id and the other Guid members.
        /// </summary>
        public Guid? FolderId { get; set; }
        
        /// <summary>
        /// The value is derived entirely from Pages, so it is left out of both the checksum and the
        /// JSON. It adds nothing that Pages does not already carry.
        /// </summary>
        [ChecksumIgnore]
        [JsonIgnore]
        public int NumberOfFields
        {
            get
            {
                // Adds one per Field across every page, field set and container. For example, one
                // page whose containers hold 3 and 1 fields plus a second page with one container
                // of 2 fields gives 6. Pages and every nested list must be non-null, or
                // enumerating them throws a NullReferenceException.
                var c = 0;

                foreach (Page page in Pages)
                {
                    foreach (FieldSet fieldset in page.FieldSets)
                    {
                        foreach (FieldsetContainer container in fieldset.Containers)
                        {
                            foreach (Field @field in container.Fields)
                            {
                                c++;
                            }
                        }
                    }
                }

                return c;
            }
        }

        public List<Workflow> Workflows { get; set; }

        public sealed class Page
        {
            public List<FieldSet> FieldSets { get; set; }

            public string Caption { get; set; }

            public int SortOrder { get; set; }

            public Guid Id { get; set; }

            /// <summary>
            /// Holds the form's Guid rather than an object reference, so a page points back at its
            /// form by id only.
            /// </summary>
            public Guid Form { get; set; }
            public FieldCondition ButtonCondition { get; set; }
        }

        public sealed class FieldSet
        {
            public string Caption { get; set; }

            public int SortOrder { get; set; }

            public Guid Id { get; set; }

            public Guid Page { get; set; }

            public List<FieldsetContainer> Containers { get; set; }

            public FieldCondition Condition { get; set; }
        }

        public sealed class FieldsetContainer
        {
            public string Caption { get; set; }

            public int Width { get; set; }

            public List<Field> Fields { get; set; }
        }

        public sealed class Field
        {
            public string Caption { get; set; }

            public string ToolTip { get; set; }

            public string Placeholder { get; set; }

            public string CssClass { get; set; }

            public string Alias { get; set; }

            public Guid Id { get; set; }

            public Guid FieldTypeId { get; set; }

            public Guid PreValueSourceId { get; set; }

            /// <summary>
            /// Typed as object, so after a Newtonsoft round trip its runtime type follows the JSON
            /// token read back (such as a string or a long), not the type originally assigned.
            /// </summary>
            public object DataSourceFieldKey { get; set; }

            public bool Mandatory { get; set; }

            public string RegEx { get; set; }

            public string RequiredErrorMessage { get; set; }

            public string InvalidErrorMessage { get; set; }

            public FieldCondition Condition { get; set; }

            public IDictionary<string, string> Settings { get; set; }
            
            public IEnumerable<string> PreValues { get; set; }
            
            public IEnumerable<AllowedUploadType> AllowedUploadTypes { get; set; }
            
            public bool AllowMultipleFileUploads { get; set; }

            public bool ContainsSensitiveData { get; set; }
        }

        public sealed class AllowedUploadType
        {
            public string Type { get; set; }

            public string Name { get; set; }

            public string Checked { get; set; }
        }

        public sealed class FormDataSourceDefinition
        {
            public Guid Id { get; set; }

            public List<FormDataSourceMapping> Mappings { get; set; }
        }

        public sealed class FormDataSourceMapping
        {
            public Guid FormId { get; set; }
            public object DataFieldKey { get; set; }
            public string PrevalueKeyfield { get; set; }
            public string PrevalueValueField { get; set; }
            public string PrevalueTable { get; set; }
            public FieldDataType DataType { get; set; }
            public string DefaultValue { get; set; }
        }

        /// <summary>
        /// Pairs an ActionType (Show or Hide) with a LogicType (All or Any) over a set of Rules.
        /// The same shape is reused by pages, field sets, fields and workflows.
        /// </summary>
        public sealed class FieldCondition
        {
            public Guid Id { get; set; }

            public bool Enabled { get; set; }

            public FieldConditionActionType ActionType { get; set; }

            public FieldConditionLogicType LogicType { get; set; }

            public IEnumerable<FieldConditionRule> Rules { get; set; }
        }

        public sealed class FieldConditionRule
        {
            public Guid Id { get; set; }

            /// <summary>
            /// Names the compared field only by its Guid.
            /// </summary>
            public Guid Field { get; set; }

            public FieldConditionRuleOperator Operator { get; set; }

            public string Value { get; set; }
        }
        
        public sealed class Workflow
        {
            public Guid Id { get; set; }

            public string Name { get; set; }

            public Guid Form { get; set; }

            public bool Active { get; set; }

            public Guid WorkflowTypeId { get; set; }

            public FormState ExecutesOn { get; set; }

            public Dictionary<string, string> Settings { get; set; }

            public int SortOrder { get; set; }

            public bool IsMandatory { get; set; }

            public FieldCondition Condition { get; set; }
        }

        #region Enums
        
        /// <summary>
        /// Each member's number is set explicitly, so adding or reordering members does not shift
        /// the values of existing ones.
        /// </summary>
        public enum FormFieldIndication
        {
            NoIndicator = 0,
            MarkMandatoryFields = 1,
            MarkOptionalFields = 2
        }

        public enum FormState
        {
            Opened = 0,
            Resumed = 1,
            PartiallySubmitted = 2,
            Submitted = 3,
            Approved = 4,
            Deleted = 5,
        }

        public enum FieldConditionRuleOperator
        {
            Is = 0,
            IsNot = 1,
            GreaterThen = 2,
            LessThen = 3,
            Contains = 4,
            StartsWith = 5,
            EndsWith = 6
        };

        public enum FieldConditionLogicType
        {
            All = 0,
            Any = 1,
        }

        public enum FieldConditionActionType
        {
            Show = 0,
            Hide = 1,
        }
        
        public enum FieldDataType
        {
            String = 0,
            LongString = 1,
            Integer = 2,
            DateTime = 3,
            Bit = 4
        };

        #endregion
    }
}
