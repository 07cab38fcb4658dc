/*
 * Defines the AutoMapper mappings between Umbraco Forms models and their deploy artifacts. Forms
 * and every nested part map to FormArtifact and back, and data sources map both ways to
 * DataSourceArtifact. Prevalue sources map only one way, to PreValueSourceArtifact. Members marked
 * Ignore are not copied and keep whatever value the destination already has.
 */
using AutoMapper;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.IO;
using Umbraco.Deploy.Forms.Artifacts;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Enums;
using Umbraco.Forms.Core.Interfaces;
using Umbraco.Forms.Core.Models;

namespace Umbraco.Deploy.Forms
{
    public class FormsProfile : Profile
    {
        public FormsProfile()
        {
            // Workflows, Udi, Dependencies and Alias are skipped. Ignoring them also stops
            // AutoMapper's configuration validation from reporting them as unmapped destination
            // members.
            CreateMap<Form, FormArtifact>()
                .ForMember(x => x.Workflows, exp => exp.Ignore())
                .ForMember(x => x.Udi, exp => exp.Ignore())
                .ForMember(x => x.Dependencies, exp => exp.Ignore())
                .ForMember(x => x.Alias, exp => exp.Ignore());

            // These nested maps let AutoMapper convert the form's pages, fieldsets, fields,
            // conditions and data source settings while it maps the Form itself. Without a map for
            // a nested complex type, mapping that member fails.
            CreateMap<Page, FormArtifact.Page>();
            CreateMap<FieldSet, FormArtifact.FieldSet>();
            CreateMap<FieldsetContainer, FormArtifact.FieldsetContainer>();
            CreateMap<Field, FormArtifact.Field>();
            CreateMap<FormFieldIndication, FormArtifact.FormFieldIndication>();
            CreateMap<FieldCondition, FormArtifact.FieldCondition>();
            CreateMap<FieldConditionActionType, FormArtifact.FieldConditionActionType>();
            CreateMap<FieldConditionLogicType, FormArtifact.FieldConditionLogicType>();
            CreateMap<FieldConditionRule, FormArtifact.FieldConditionRule>();
            CreateMap<FieldConditionRuleOperator, FormArtifact.FieldConditionRuleOperator>();
            CreateMap<FormDataSourceDefinition, FormArtifact.FormDataSourceDefinition>();
            CreateMap<FormDataSourceMapping, FormArtifact.FormDataSourceMapping>();
            CreateMap<FieldDataType, FormArtifact.FieldDataType>();
            // Workflows map from the IWorkflow interface, so any implementation converts through
            // this one map.
            CreateMap<IWorkflow, FormArtifact.Workflow>();


            // The reverse direction rebuilds a Form from an artifact; AllFields and
            // GoToPageOnSubmit are left untouched rather than filled from the artifact.
            CreateMap<FormArtifact, Form>()
                .ForMember(x => x.AllFields, exp => exp.Ignore())
                .ForMember(x => x.GoToPageOnSubmit, exp => exp.Ignore());

            CreateMap<FormArtifact.Page, Page>();
            CreateMap<FormArtifact.FieldSet, FieldSet>();
            CreateMap<FormArtifact.FieldsetContainer, FieldsetContainer>();
            // A field's Values are not copied back from the artifact.
            CreateMap<FormArtifact.Field, Field>()
                .ForMember(x => x.Values, exp => exp.Ignore());

            CreateMap<FormArtifact.FormFieldIndication, FormFieldIndication>();
            CreateMap<FormArtifact.FieldCondition, FieldCondition>();
            CreateMap<FormArtifact.FieldConditionActionType, FieldConditionActionType>();
            CreateMap<FormArtifact.FieldConditionLogicType, FieldConditionLogicType>();
            CreateMap<FormArtifact.FieldConditionRule, FieldConditionRule>();
            CreateMap<FormArtifact.FieldConditionRuleOperator, FieldConditionRuleOperator>();
            CreateMap<FormArtifact.FormDataSourceDefinition, FormDataSourceDefinition>();
            CreateMap<FormArtifact.FormDataSourceMapping, FormDataSourceMapping>();
            CreateMap<FormArtifact.FieldDataType, FieldDataType>();
            CreateMap<FormArtifact.Workflow, IWorkflow>();

            // Udi, Dependencies, Alias and Values are skipped, and no reverse map for prevalue
            // sources is set up here.
            CreateMap<FieldPreValueSource, PreValueSourceArtifact>()
                .ForMember(x => x.Udi, exp => exp.Ignore())
                .ForMember(x => x.Dependencies, exp => exp.Ignore())
                .ForMember(x => x.Alias, exp => exp.Ignore())
                .ForMember(x => x.Values, exp => exp.Ignore());

           // DoNotValidate keeps the source's Type from being reported as an unmapped source
           // member when validation runs.
           CreateMap<FormDataSource, DataSourceArtifact>()
                .ForMember(x => x.Udi, exp => exp.Ignore())
                .ForMember(x => x.Dependencies, exp => exp.Ignore())
                .ForMember(x => x.Alias, exp => exp.Ignore())
                .ForSourceMember(dataSourceObj => dataSourceObj.Type, exp => exp.DoNotValidate());


            // Type is ignored, so mapping an artifact back leaves the data source's Type unset by
            // this map.
            CreateMap<DataSourceArtifact, FormDataSource>()
                .ForMember(dataSourceObj => dataSourceObj.Type, exp => exp.Ignore());
        }
    }
}
