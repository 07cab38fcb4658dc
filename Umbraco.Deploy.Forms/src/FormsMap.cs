/*
 * Registers two-way UmbracoMapper definitions between Umbraco Forms models and Deploy artifact
 * types, so that forms, prevalue sources, data sources, workflows and folders can become artifacts
 * and be rebuilt from them. Most object definitions pair a constructor lambda with a lambda that
 * copies members onto the new object. Nested children are mapped by calling context.Map on the
 * same mapper, so one Map call on a form walks down through pages, fieldsets, containers, fields
 * and condition rules. Enums are converted by numeric casts, and some members, such as folder ids,
 * workflow names and button conditions, are read and written through helper extension methods
 * instead of properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Mapping;
using Umbraco.Deploy.Extensions;
using Umbraco.Deploy.Forms.Artifacts;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Data.Helpers;
using Umbraco.Forms.Core.Enums;
using Umbraco.Forms.Core.Extensions;
using Umbraco.Forms.Core.Interfaces;
using Models = Umbraco.Forms.Core.Models;

namespace Umbraco.Deploy.Forms
{
    /// <summary>
    /// Holds no state of its own; its only job is to add definitions to the mapper handed to
    /// DefineMaps.
    /// </summary>
    public class FormsMap : IMapDefinition
    {
        /// <summary>
        /// Definitions are only registered here and none runs until something calls Map. Each
        /// context.Map call looks up its definition at map time, so the order of the Define calls
        /// below does not matter: the form map can refer to the page map before the page map is
        /// defined.
        /// </summary>
        public void DefineMaps(UmbracoMapper mapper)
        {
            // The first lambda builds the artifact from the form's Udi, with null as the second
            // constructor argument. The second lambda then copies members onto it, so mapping the
            // same form twice gives two separate artifacts.
            mapper.Define<Models.Form, FormArtifact>(
                (source, context) => new FormArtifact(source.GetUdi(), null),
                (source, target, context) =>
                    {
                        target.Created = source.Created;
                        target.CssClass = source.CssClass;
                        // A null nested value is skipped rather than mapped, so the artifact keeps
                        // whatever DataSource its constructor set. The same guard is used for
                        // Pages and for every other nested object or list in the definitions
                        // below.
                        if (source.DataSource != null)
                        {
                            target.DataSource = context.Map<FormArtifact.FormDataSourceDefinition>(source.DataSource);
                        }
                        target.DisableDefaultStylesheet = source.DisableDefaultStylesheet;
                        // The enum goes through the cast definition registered further down, not
                        // through a direct assignment.
                        target.FieldIndicationType = context.Map<FormArtifact.FormFieldIndication>(source.FieldIndicationType);
                        target.HideFieldValidation = source.HideFieldValidation;
                        target.Id = source.Id;
                        target.Indicator = source.Indicator;
                        target.InvalidErrorMessage = source.InvalidErrorMessage;
                        target.ManualApproval = source.ManualApproval;
                        target.MessageOnSubmit = source.MessageOnSubmit;
                        target.Name = source.Name;
                        if (source.Pages != null)
                        {
                            // Each page is mapped through the Page definition below, and ToList
                            // gives the artifact a concrete list of the results.
                            target.Pages = context.Map<IEnumerable<FormArtifact.Page>>(source.Pages).ToList();
                        }
                        target.NextLabel = source.NextLabel;
                        target.PrevLabel = source.PrevLabel;
                        target.RequiredErrorMessage = source.RequiredErrorMessage;
                        target.ShowValidationSummary = source.ShowValidationSummary;
                        target.StoreRecordsLocally = source.StoreRecordsLocally;
                        target.SubmitLabel = source.SubmitLabel;
                        target.UseClientDependency = source.UseClientDependency;
                        // A null WorkflowIds stays null. Only a non-null value goes through
                        // DeepCloning.Clone instead of being assigned directly.
                        target.WorkflowIds = source.WorkflowIds == null ? null : DeepCloning.Clone(source.WorkflowIds);
                        target.XPathOnSubmit = source.XPathOnSubmit;

						// The folder id is read with the GetFolderId helper rather than a
						// property. The reverse map writes it back with SetFolderId, so both
						// helpers must agree on where the id lives.
						target.FolderId = source.GetFolderId();
                    });

            // Page level of the tree: it copies the page's own values, then maps its button
            // condition and its fieldsets, which in turn reach containers and fields.
            mapper.Define<Models.Page, FormArtifact.Page>(
                (source, context) => new FormArtifact.Page(),
                (source, target, context) =>
                    {
                        target.Caption = source.Caption;
                        target.Form = source.Form;
                        target.Id = source.Id;
                        target.SortOrder = source.SortOrder;

                        // The button condition comes from a helper, not a property. When the
                        // helper returns null, the artifact's ButtonCondition is left unset.
                        var buttonCondition = source.GetButtonCondition();
                        if (buttonCondition != null)
                        {
                            target.ButtonCondition = context.Map<FormArtifact.FieldCondition>(buttonCondition);
                        }

                        if (source.FieldSets != null)
                        {
                            target.FieldSets = context.Map<IEnumerable<FormArtifact.FieldSet>>(source.FieldSets).ToList();
                        }
                    });

            // Fieldset level: the optional condition goes through the shared FieldCondition map,
            // and the containers go through the FieldsetContainer map below.
            mapper.Define<Models.FieldSet, FormArtifact.FieldSet>(
                (source, context) => new FormArtifact.FieldSet(),
                (source, target, context) =>
                    {
                        target.Caption = source.Caption;
                        if (source.Condition != null)
                        {
                            target.Condition = context.Map<FormArtifact.FieldCondition>(source.Condition);
                        }
                        if (source.Containers != null)
                        {
                            target.Containers = context.Map<IEnumerable<FormArtifact.FieldsetContainer>>(source.Containers).ToList();
                        }
                        target.Id = source.Id;
                        target.Page = source.Page;
                        target.SortOrder = source.SortOrder;
                    });

            // A container carries only a caption, a width and its fields, and the fields are
            // mapped one by one with the Field definition.
            mapper.Define<Models.FieldsetContainer, FormArtifact.FieldsetContainer>(
                (source, context) => new FormArtifact.FieldsetContainer(),
                (source, target, context) =>
                    {
                        target.Caption = source.Caption;
                        if (source.Fields != null)
                        {
                            target.Fields = context.Map<IEnumerable<FormArtifact.Field>>(source.Fields).ToList();
                        }
                        target.Width = source.Width;
                    });

            // The field map lists its members in the same order as the reverse field map further
            // down. The upload options go through Get helpers here and Set helpers there, so a
            // change to one side needs the matching change on the other.
            mapper.Define<Models.Field, FormArtifact.Field>(
                (source, context) => new FormArtifact.Field(),
                (source, target, context) =>
                    {
                        target.Alias = source.Alias;
                        // Both upload values are read through helpers rather than properties,
                        // which the reverse map mirrors with SetAllowMultipleFileUploads and
                        // SetAllowedUploadTypes.
                        target.AllowMultipleFileUploads = source.GetAllowMultipleFileUploads();
                        target.AllowedUploadTypes = source.GetAllowedUploadTypes();
                        target.Caption = source.Caption;
                        if (source.Condition != null)
                        {
                            target.Condition = context.Map<FormArtifact.FieldCondition>(source.Condition);
                        }
                        target.ContainsSensitiveData = source.ContainsSensitiveData;
                        target.CssClass = source.CssClass;
                        // DataSourceFieldKey, PreValues and Settings each keep null as null and
                        // pass any other value through DeepCloning.Clone.
                        target.DataSourceFieldKey = source.DataSourceFieldKey == null ? null : DeepCloning.Clone(source.DataSourceFieldKey);
                        target.FieldTypeId = source.FieldTypeId;
                        target.Id = source.Id;
                        target.InvalidErrorMessage = source.InvalidErrorMessage;
                        target.Mandatory = source.Mandatory;
                        target.Placeholder = source.Placeholder;
                        target.PreValueSourceId = source.PreValueSourceId;
                        target.PreValues = source.PreValues == null ? null : DeepCloning.Clone(source.PreValues);
                        target.RegEx = source.RegEx;
                        target.RequiredErrorMessage = source.RequiredErrorMessage;
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                        target.ToolTip = source.ToolTip;
                    });

            // Enum maps cast by underlying numeric value, not by name: a Forms value of 2 becomes
            // the artifact member whose value is 2. A number with no matching member still casts
            // without error, so the paired enum types must keep the same numeric values.
            mapper.Define<FormFieldIndication, FormArtifact.FormFieldIndication>((source, context) => (FormArtifact.FormFieldIndication)source);

            // One condition definition is shared by fields, fieldsets, page button conditions and
            // workflow conditions. Its action type and logic type pass through the enum casts.
            mapper.Define<Models.FieldCondition, FormArtifact.FieldCondition>(
                (source, context) => new FormArtifact.FieldCondition(),
                (source, target, context) =>
                    {
                        target.ActionType = context.Map<FormArtifact.FieldConditionActionType>(source.ActionType);
                        target.Enabled = source.Enabled;
                        target.Id = source.Id;
                        target.LogicType = context.Map<FormArtifact.FieldConditionLogicType>(source.LogicType);
                        if (source.Rules != null)
                        {
                            // Each rule is mapped with the FieldConditionRule definition. A null
                            // Rules leaves the artifact's default in place.
                            target.Rules = context.Map<IEnumerable<FormArtifact.FieldConditionRule>>(source.Rules);
                        }
                    });

            mapper.Define<FieldConditionActionType, FormArtifact.FieldConditionActionType>((source, context) => (FormArtifact.FieldConditionActionType)source);

            mapper.Define<FieldConditionLogicType, FormArtifact.FieldConditionLogicType>((source, context) => (FormArtifact.FieldConditionLogicType)source);

            // Rule field, id and value are copied as they are, and only the operator needs an enum
            // conversion.
            mapper.Define<Models.FieldConditionRule, FormArtifact.FieldConditionRule>(
                (source, context) => new FormArtifact.FieldConditionRule(),
                (source, target, context) =>
                    {
                        target.Field = source.Field;
                        target.Id = source.Id;
                        target.Operator = context.Map<FormArtifact.FieldConditionRuleOperator>(source.Operator);
                        target.Value = source.Value;
                    });

            mapper.Define<FieldConditionRuleOperator, FormArtifact.FieldConditionRuleOperator>((source, context) => (FormArtifact.FieldConditionRuleOperator)source);

            // Only Id and Mappings are carried over. A null Mappings leaves the artifact's
            // default, and otherwise each mapping is converted with the definition below.
            mapper.Define<FormDataSourceDefinition, FormArtifact.FormDataSourceDefinition>(
                (source, context) => new FormArtifact.FormDataSourceDefinition(),
                (source, target, context) =>
                    {
                        target.Id = source.Id;
                        if (source.Mappings != null)
                        {
                            target.Mappings = context.Map<IEnumerable<FormArtifact.FormDataSourceMapping>>(source.Mappings).ToList();
                        }
                    });

            mapper.Define<FormDataSourceMapping, FormArtifact.FormDataSourceMapping>(
                (source, context) => new FormArtifact.FormDataSourceMapping(),
                (source, target, context) =>
                    {
                        // Null is kept as null, and any other key goes through DeepCloning.Clone.
                        // The data type is converted by the FieldDataType cast.
                        target.DataFieldKey = source.DataFieldKey == null ? null : DeepCloning.Clone(source.DataFieldKey);
                        target.DataType = context.Map<FormArtifact.FieldDataType>(source.DataType);
                        target.DefaultValue = source.DefaultValue;
                        target.FormId = source.FormId;
                        target.PrevalueKeyfield = source.PrevalueKeyfield;
                        target.PrevalueTable = source.PrevalueTable;
                        target.PrevalueValueField = source.PrevalueValueField;
                    });

            mapper.Define<FieldDataType, FormArtifact.FieldDataType>((source, context) => (FormArtifact.FieldDataType)source);

            // Registered with three type arguments, IWorkflow and Models.Workflow on the source
            // side and FormArtifact.Workflow as the target. Id, name, mandatory flag and condition
            // are read through Get helpers rather than properties.
            mapper.Define<IWorkflow, Models.Workflow, FormArtifact.Workflow>(
                (source, context) => new FormArtifact.Workflow(),
                (source, target, context) =>
                    {
                        target.Active = source.Active;
                        target.ExecutesOn = context.Map<FormArtifact.FormState>(source.ExecutesOn); // enums
                        target.Form = source.Form;
                        // GetId and GetName are helper calls, matched by SetId and SetName in the
                        // reverse workflow map.
                        target.Id = source.GetId();
                        target.Name = source.GetName();
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                        target.SortOrder = source.SortOrder;
                        target.WorkflowTypeId = source.WorkflowTypeId;
                        target.IsMandatory = source.GetIsMandatory();

                        // no state data
						var condition = source.GetCondition();
						// A workflow without a condition leaves the artifact's Condition unset.
						// Otherwise it is mapped through the shared FieldCondition definition.
						if (condition != null)
						{
							target.Condition = context.Map<FormArtifact.FieldCondition>(condition);
						}
					});

            mapper.Define<FormState, FormArtifact.FormState>((source, context) => (FormArtifact.FormState)source);

            // Folders have no typed model here, so the source is any object and every value is
            // read through GetFolder helpers. The Udi is built from the entity type string
            // "forms-folder" and the folder id, so GetFolderId is called once for the Udi and
            // again for Id.
            mapper.Define<object, FolderArtifact>(
                (source, context) => new FolderArtifact(new GuidUdi("forms-folder", source.GetFolderId()), null),
                (source, target, context) =>
                    {
                        target.Id = source.GetFolderId();
                        target.Name = source.GetFolderName();
                        target.Created = source.GetFolderCreated();
                        target.ParentId = source.GetFolderParentId();
                    });

            // Reverse of the form map: it builds a new Models.Form from an artifact. Nested
            // children map through the artifact-to-model definitions below, and null artifact
            // members leave the new form's constructor defaults in place.
            mapper.Define<FormArtifact, Models.Form>(
                (source, context) => new Models.Form(),
                (source, target, context) =>
                    {
                        target.Created = source.Created;
                        target.CssClass = source.CssClass;
                        if (source.DataSource != null)
                        {
                            target.DataSource = context.Map<FormDataSourceDefinition>(source.DataSource);
                        }
                        target.DisableDefaultStylesheet = source.DisableDefaultStylesheet;
                        target.FieldIndicationType = context.Map<FormFieldIndication>(source.FieldIndicationType);
                        target.HideFieldValidation = source.HideFieldValidation;
                        target.Id = source.Id;
                        target.Indicator = source.Indicator;
                        target.InvalidErrorMessage = source.InvalidErrorMessage;
                        target.ManualApproval = source.ManualApproval;
                        target.MessageOnSubmit = source.MessageOnSubmit;
                        target.Name = source.Name;
                        target.NextLabel = source.NextLabel;
                        if (source.Pages != null)
                        {
                            target.Pages = context.Map<IEnumerable<Models.Page>>(source.Pages).ToList();
                        }
                        target.PrevLabel = source.PrevLabel;
                        target.RequiredErrorMessage = source.RequiredErrorMessage;
                        target.ShowValidationSummary = source.ShowValidationSummary;
                        target.StoreRecordsLocally = source.StoreRecordsLocally;
                        target.SubmitLabel = source.SubmitLabel;
                        target.UseClientDependency = source.UseClientDependency;
                        target.WorkflowIds = source.WorkflowIds == null ? null : DeepCloning.Clone(source.WorkflowIds);
                        target.XPathOnSubmit = source.XPathOnSubmit;

                        // The folder id is written with the SetFolderId helper, mirroring the
                        // GetFolderId read in the forward map.
                        target.SetFolderId(source.FolderId);
                    });

            // Rebuilds a page and its fieldsets. The button condition is set through a helper
            // method rather than a property.
            mapper.Define<FormArtifact.Page, Models.Page>(
                (source, context) => new Models.Page(),
                (source, target, context) =>
                    {
                        target.Caption = source.Caption;
                        if (source.FieldSets != null)
                        {
                            target.FieldSets = context.Map<IEnumerable<Models.FieldSet>>(source.FieldSets).ToList();
                        }
                        target.Form = source.Form;
                        target.Id = source.Id;
                        target.SortOrder = source.SortOrder;

                        if (source.ButtonCondition != null)
                        {
                            // Only called when the artifact has a button condition, so a page
                            // deployed without one keeps whatever the new Models.Page starts with.
                            target.SetButtonCondition(context.Map<Models.FieldCondition>(source.ButtonCondition));
                        }
                    });

            // Mirror of the forward fieldset map, with its condition and containers converted back
            // through the model-side definitions.
            mapper.Define<FormArtifact.FieldSet, Models.FieldSet>(
                (source, context) => new Models.FieldSet(),
                (source, target, context) =>
                    {
                        target.Caption = source.Caption;
                        if (source.Condition != null)
                        {
                            target.Condition = context.Map<Models.FieldCondition>(source.Condition);
                        }
                        if (source.Containers != null)
                        {
                            target.Containers = context.Map<IEnumerable<Models.FieldsetContainer>>(source.Containers).ToList();
                        }
                        target.Id = source.Id;
                        target.Page = source.Page;
                        target.SortOrder = source.SortOrder;
                    });

            // The container's fields are rebuilt one by one with the artifact-to-field definition
            // that follows.
            mapper.Define<FormArtifact.FieldsetContainer, Models.FieldsetContainer>(
                (source, context) => new Models.FieldsetContainer(),
                (source, target, context) =>
                    {
                        target.Caption = source.Caption;
                        if (source.Fields != null)
                        {
                            target.Fields = context.Map<IEnumerable<Models.Field>>(source.Fields).ToList();
                        }
                        target.Width = source.Width;
                    });

            // Upload settings are written through Set helpers because the forward map read them
            // through Get helpers. The remaining members are plain copies, or DeepCloning.Clone
            // for the nullable collections.
            mapper.Define<FormArtifact.Field, Models.Field>(
                (source, context) => new Models.Field(),
                (source, target, context) =>
                    {
                        target.Alias = source.Alias;
                        target.SetAllowMultipleFileUploads(source.AllowMultipleFileUploads);
                        target.SetAllowedUploadTypes(source.AllowedUploadTypes);
                        target.Caption = source.Caption;
                        if (source.Condition != null)
                        {
                            target.Condition = context.Map<Models.FieldCondition>(source.Condition);
                        }
                        target.ContainsSensitiveData = source.ContainsSensitiveData;
                        target.CssClass = source.CssClass;
                        target.DataSourceFieldKey = source.DataSourceFieldKey == null ? null : DeepCloning.Clone(source.DataSourceFieldKey);
                        target.FieldTypeId = source.FieldTypeId;
                        target.Id = source.Id;
                        target.InvalidErrorMessage = source.InvalidErrorMessage;
                        target.Mandatory = source.Mandatory;
                        target.Placeholder = source.Placeholder;
                        target.PreValueSourceId = source.PreValueSourceId;
                        target.PreValues = source.PreValues == null ? null : DeepCloning.Clone(source.PreValues);
                        target.RegEx = source.RegEx;
                        target.RequiredErrorMessage = source.RequiredErrorMessage;
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                        target.ToolTip = source.ToolTip;
                    });

            // The reverse enum casts work like the forward ones: the numeric value is kept and the
            // names are not consulted.
            mapper.Define<FormArtifact.FormFieldIndication, FormFieldIndication>((source, context) => (FormFieldIndication)source);

            // Builds a new model condition. The rules come from the model-side FieldConditionRule
            // map, and the two enums come from the casts.
            mapper.Define<FormArtifact.FieldCondition, Models.FieldCondition>(
                (source, context) => new Models.FieldCondition(),
                (source, target, context) =>
                    {
                        target.ActionType = context.Map<FieldConditionActionType>(source.ActionType);
                        target.Enabled = source.Enabled;
                        target.Id = source.Id;
                        target.LogicType = context.Map<FieldConditionLogicType>(source.LogicType);
                        if (source.Rules != null)
                        {
                            target.Rules = context.Map<IEnumerable<Models.FieldConditionRule>>(source.Rules);
                        }
                    });

            mapper.Define<FormArtifact.FieldConditionActionType, FieldConditionActionType>((source, context) => (FieldConditionActionType)source);

            mapper.Define<FormArtifact.FieldConditionLogicType, FieldConditionLogicType>((source, context) => (FieldConditionLogicType)source);

            // The rule operator is converted back by its cast definition, and the field reference
            // and value are copied unchanged.
            mapper.Define<FormArtifact.FieldConditionRule, Models.FieldConditionRule>(
                (source, context) => new Models.FieldConditionRule(),
                (source, target, context) =>
                    {
                        target.Field = source.Field;
                        target.Id = source.Id;
                        target.Operator = context.Map<FieldConditionRuleOperator>(source.Operator);
                        target.Value = source.Value;
                    });

            mapper.Define<FormArtifact.FieldConditionRuleOperator, FieldConditionRuleOperator>((source, context) => (FieldConditionRuleOperator)source);

            // A null Mappings on the artifact leaves the new FormDataSourceDefinition's default
            // mappings untouched.
            mapper.Define<FormArtifact.FormDataSourceDefinition, FormDataSourceDefinition>(
                (source, context) => new FormDataSourceDefinition(),
                (source, target, context) =>
                    {
                        target.Id = source.Id;
                        if (source.Mappings != null)
                        {
                            target.Mappings = context.Map<IEnumerable<FormDataSourceMapping>>(source.Mappings).ToList();
                        }
                    });

            mapper.Define<FormArtifact.FormDataSourceMapping, FormDataSourceMapping>(
                (source, context) => new FormDataSourceMapping(),
                (source, target, context) =>
                    {
                        target.DataFieldKey = source.DataFieldKey;
                        target.DataType = context.Map<FieldDataType>(source.DataType);
                        target.DefaultValue = source.DefaultValue;
                        target.FormId = source.FormId;
                        target.PrevalueKeyfield = source.PrevalueKeyfield;
                        target.PrevalueTable = source.PrevalueTable;
                        target.PrevalueValueField = source.PrevalueValueField;
                    });

            mapper.Define<FormArtifact.FieldDataType, FieldDataType>((source, context) => (FieldDataType)source);

            // Registered with DefineMap and three type arguments: a new Models.Workflow is built,
            // and its id, name, mandatory flag and condition are written through Set helpers
            // instead of properties.
            mapper.DefineMap<FormArtifact.Workflow, IWorkflow, Models.Workflow>(
                (source, context) => new Models.Workflow(),
                (source, target, context) =>
                    {
                        target.Active = source.Active;
                        target.ExecutesOn = context.Map<FormState>(source.ExecutesOn); // enums
                        target.Form = source.Form;
                        target.SetId(source.Id);
                        target.SetName(source.Name);
                        // Settings are cloned when present and left null otherwise, the same way
                        // as in the forward map.
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                        target.SortOrder = source.SortOrder;
                        target.WorkflowTypeId = source.WorkflowTypeId;
                        target.SetIsMandatory(source.IsMandatory);

                        if (source.Condition != null)
                        {
                            // A workflow artifact without a condition leaves the new workflow's
                            // condition unset.
                            target.SetCondition(context.Map<Models.FieldCondition>(source.Condition));
                        }
                    });

            mapper.Define<FormArtifact.FormState, FormState>((source, context) => (FormState)source);

            // Prevalue sources become artifacts identified by the source's Udi. The id and name
            // are read through helpers, and the settings are cloned unless they are null.
            mapper.Define<IFieldPreValueSource, FieldPreValueSource, PreValueSourceArtifact>(
                (source, context) => new PreValueSourceArtifact(source.GetUdi(), null),
                (source, target, context) =>
                    {
                        target.FieldPreValueSourceTypeId = source.FieldPreValueSourceTypeId;
                        target.Id = source.GetId();
                        target.Name = source.GetName();
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                    });

            // The reverse prevalue source map writes the id and name with SetId and SetName onto a
            // new FieldPreValueSource.
            mapper.Define<PreValueSourceArtifact, FieldPreValueSource>(
                (source, context) => new FieldPreValueSource(),
                (source, target, context) =>
                    {
                        target.FieldPreValueSourceTypeId = source.FieldPreValueSourceTypeId;
                        target.SetId(source.Id);
                        target.SetName(source.Name);
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                    });

            // Data sources are mapped the same way as prevalue sources, plus the Valid flag, which
            // is copied as it is.
            mapper.Define<IFormDataSource, FormDataSource, DataSourceArtifact>(
                (source, context) => new DataSourceArtifact(source.GetUdi(), null),
                (source, target, context) =>
                    {
                        target.FormDataSourceTypeId = source.FormDataSourceTypeId;
                        target.Id = source.GetId();
                        target.Name = source.GetName();
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                        target.Valid = source.Valid;
                    });

            // Rebuilds a concrete FormDataSource from the artifact, using the same Set helpers as
            // the other reverse maps.
            mapper.Define<DataSourceArtifact, FormDataSource>(
                (source, context) => new FormDataSource(),
                (source, target, context) =>
                    {
                        target.FormDataSourceTypeId = source.FormDataSourceTypeId;
                        target.SetId(source.Id);
                        target.SetName(source.Name);
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                        target.Valid = source.Valid;
                    });

            // Same body as the previous definition, but keyed on IFormDataSource as the target. A
            // caller asking for the interface therefore gets a FormDataSource built the same way,
            // and the two bodies must be kept in step.
            mapper.Define<DataSourceArtifact, IFormDataSource>(
                (source, context) => new FormDataSource(),
                (source, target, context) =>
                    {
                        target.FormDataSourceTypeId = source.FormDataSourceTypeId;
                        target.SetId(source.Id);
                        target.SetName(source.Name);
                        target.Settings = source.Settings == null ? null : DeepCloning.Clone(source.Settings);
                        target.Valid = source.Valid;
                    });

			// Reverse folder map: the target is whatever UmbracoFormsCompatibility.CreateNewFolder
			// returns, typed only as object. Each SetFolder helper is called on the artifact with
			// that object and writes one value onto it, in the order id, name, created and parent
			// id.
			mapper.Define<FolderArtifact, object>(
				(source, context) => UmbracoFormsCompatibility.CreateNewFolder(),
				(source, target, context) =>
				{
					source.SetFolderId(target);
					source.SetFolderName(target);
					source.SetFolderCreated(target);
					source.SetFolderParentId(target);
				});
		}
	}
}
