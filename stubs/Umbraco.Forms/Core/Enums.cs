// Stand-in for the host's forms add-on: the enumerations and the data source definition of a form.
using System;
using System.Collections.Generic;

namespace Umbraco.Forms.Core
{
    /// <summary>
    /// The type of a data source column a field maps to.
    /// </summary>
    public enum FieldDataType
    {
        String = 0,
        LongString = 1,
        Integer = 2,
        DateTime = 3,
        Bit = 4
    }
}

namespace Umbraco.Forms.Core.Data.Helpers
{
    /// <summary>
    /// The state of a record, on which a workflow executes.
    /// </summary>
    public enum FormState
    {
        Opened = 0,
        Resumed = 1,
        PartiallySubmitted = 2,
        Submitted = 3,
        Approved = 4,
        Deleted = 5
    }
}

namespace Umbraco.Forms.Core.Enums
{
    /// <summary>
    /// Which fields of a form are marked.
    /// </summary>
    public enum FormFieldIndication
    {
        NoIndicator = 0,
        MarkMandatoryFields = 1,
        MarkOptionalFields = 2
    }

    public enum FieldConditionActionType
    {
        Show = 0,
        Hide = 1
    }

    public enum FieldConditionLogicType
    {
        All = 0,
        Any = 1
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
    }

    /// <summary>
    /// The data source a form is bound to, with the mappings of its columns.
    /// </summary>
    public class FormDataSourceDefinition
    {
        public Guid Id { get; set; }

        public List<FormDataSourceMapping> Mappings { get; set; }
    }

    /// <summary>
    /// The mapping of a data source column to a field of a form.
    /// </summary>
    public class FormDataSourceMapping
    {
        public Guid FormId { get; set; }

        public object DataFieldKey { get; set; }

        public string PrevalueKeyfield { get; set; }

        public string PrevalueValueField { get; set; }

        public string PrevalueTable { get; set; }

        public FieldDataType DataType { get; set; }

        public string DefaultValue { get; set; }
    }
}
