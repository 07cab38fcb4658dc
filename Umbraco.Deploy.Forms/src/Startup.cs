/*
 * Connects Umbraco Deploy to Umbraco Forms in two ways. At application start it subscribes to the
 * Forms migration event that reports removed legacy files, and passes those files to the Deploy
 * source control service for removal. As an AutoMapper configuration it registers two-way maps
 * between Forms models (forms, prevalue sources and data sources) and their Deploy artifact types,
 * along with the nested types a form contains. Forms can then be turned into artifacts and rebuilt
 * from them.
 */
using System;
using System.Linq;
using System.Web;
using System.Resources;
using AutoMapper;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Core.Logging;
using Umbraco.Core.Models.Mapping;
using Umbraco.Forms.Core;
using Umbraco.Forms.Web.Migrations.TargetVersionSix;
using Form = Umbraco.Forms.Core.Form;
using Page = Umbraco.Forms.Core.Page;
using Umbraco.Core.Deploy;
using FieldSet = Umbraco.Forms.Core.FieldSet;
using FieldsetContainer = Umbraco.Forms.Core.FieldsetContainer;
using Umbraco.Core.Models.Mapping;
using Umbraco.Deploy.Forms.Artifacts;
using FieldDataType = Umbraco.Forms.Core.FieldDataType;
using Field = Umbraco.Forms.Core.Field;
using Umbraco.Core.Models.Mapping;

namespace Umbraco.Deploy.Forms
{
    /// <summary>
    /// Serves both as an application event handler that Umbraco runs at startup and as a mapper
    /// configuration whose ConfigureMappings receives the AutoMapper configuration.
    /// </summary>
    public class Startup : ApplicationEventHandler, IMapperConfiguration
    {
        /// <summary>
        /// Returning true makes the handler run even when Umbraco is not yet configured, so the
        /// FilesRemoved subscription is also in place during installation or upgrade.
        /// </summary>
        protected override bool ExecuteWhenApplicationNotConfigured { get { return true; } }

        protected override void ApplicationInitialized(UmbracoApplicationBase umbracoApplication, ApplicationContext applicationContext)
        {
            // FilesRemoved is a static event, so this subscription, made once per application
            // start, keeps the handler attached for the life of the application.
            MoveFilesToAppData.FilesRemoved += MoveFilesToAppData_FilesRemoved;
        }

        private void MoveFilesToAppData_FilesRemoved(object sender, FormMigrationFilesEventArgs e)
        {
            LogHelper.Info<Startup>("Received event from Umbraco Forms to handle legacy files to delete from Cloud repo");
            // Passes the event's file list unchanged, together with two fixed strings, to the
            // source control service so those files are removed there as well.
            DeployComponent.SourceControlService.RemoveFiles("legacy files", "forms", e.Files);
        }

        /// <summary>
        /// Registers the maps in pairs, first model to artifact and then artifact back to model,
        /// for forms, prevalue sources and data sources; each CreateMap call stands on its own.
        /// </summary>
        public void ConfigureMappings(IConfiguration config, ApplicationContext applicationContext)
        {
            CreateFormToFormArtifactMappings(config);
            CreateFormArtifactToFormMappings(config);
            CreatePreValueToPreValueArtifactMappings(config);
            CreatePreValueArtifactToPreValueMappings(config);
            CreateFormDataSouceToDataSourceArtifactMappings(config);
            CreateDataSourceArtifactToFormDataSourceMappings(config);
        }

        private void CreateFormToFormArtifactMappings(IConfiguration config)
        {
            // Workflows, Udi, Dependencies and Alias on the artifact are ignored, so this map
            // leaves them unset: a form mapped through it yields an artifact with no workflows,
            // identity or dependency list.
            config.CreateMap<Form, FormArtifact>()
                .ForMember(x => x.Workflows, exp => exp.Ignore())
                .ForMember(x => x.Udi, exp => exp.Ignore())
                .ForMember(x => x.Dependencies, exp => exp.Ignore())
                .ForMember(x => x.Alias, exp => exp.Ignore());
            // Each nested type has its own map so AutoMapper can convert a form's pages,
            // fieldsets, containers, fields, conditions and data source settings member by member.
            config.CreateMap<Page, FormArtifact.Page>();
            config.CreateMap<FieldSet, FormArtifact.FieldSet > ();
            config.CreateMap<FieldsetContainer, FormArtifact.FieldsetContainer>();
            config.CreateMap<Field, FormArtifact.Field>();
            config.CreateMap<Umbraco.Forms.Core.Enums.FormFieldIndication, FormArtifact.FormFieldIndication>();
            config.CreateMap<FieldCondition, FormArtifact.FieldCondition>();
            config.CreateMap<FieldConditionActionType, FormArtifact.FieldConditionActionType>();
            config.CreateMap<FieldConditionLogicType, FormArtifact.FieldConditionLogicType>();
            config.CreateMap<FieldConditionRule, FormArtifact.FieldConditionRule>();
            config.CreateMap<FieldConditionRuleOperator, FormArtifact.FieldConditionRuleOperator>();
            config.CreateMap<FormDataSourceDefinition, FormArtifact.FormDataSourceDefinition>();
            config.CreateMap<FormDataSourceMapping, FormArtifact.FormDataSourceMapping>();
            config.CreateMap<FieldDataType, FormArtifact.FieldDataType>();
            // The workflow's Type is excluded as a source member, so it does not have to match
            // anything on the artifact workflow.
            config.CreateMap<Workflow, FormArtifact.Workflow>().ForSourceMember(workflowObj => workflowObj.Type, c => c.Ignore());
        }

        private void CreateFormArtifactToFormMappings(IConfiguration config)
        {
            // AllFields, SupportedDependencies and GoToPageOnSubmit on the rebuilt form are not
            // taken from the artifact.
            config.CreateMap<FormArtifact, Form>()
                 .ForMember(x => x.AllFields, exp => exp.Ignore())
                 .ForMember(x => x.SupportedDependencies, exp => exp.Ignore())
                 .ForMember(x => x.GoToPageOnSubmit, exp => exp.Ignore());
            config.CreateMap<FormArtifact.Page, Page>();
            config.CreateMap<FormArtifact.FieldSet, FieldSet>();
            config.CreateMap<FormArtifact.FieldsetContainer, FieldsetContainer>();

            // Values, FieldType and PreValueSource on each rebuilt field are skipped, so the
            // mapped field carries none of them.
            config.CreateMap<FormArtifact.Field, Field>()
                .ForMember(x => x.Values, exp => exp.Ignore())
                .ForMember(x => x.FieldType, exp => exp.Ignore())
                .ForMember(x => x.PreValueSource, exp => exp.Ignore());
            config.CreateMap<FormArtifact.FormFieldIndication, Umbraco.Forms.Core.Enums.FormFieldIndication>();
            config.CreateMap<FormArtifact.FieldCondition, FieldCondition>();
            config.CreateMap<FormArtifact.FieldConditionActionType, FieldConditionActionType>();
            config.CreateMap<FormArtifact.FieldConditionLogicType, FieldConditionLogicType>();
            config.CreateMap<FormArtifact.FieldConditionRule, FieldConditionRule>();
            config.CreateMap<FormArtifact.FieldConditionRuleOperator, FieldConditionRuleOperator>();
            config.CreateMap<FormArtifact.FormDataSourceDefinition, FormDataSourceDefinition>();
            config.CreateMap<FormArtifact.FormDataSourceMapping, FormDataSourceMapping>();
            config.CreateMap<FormArtifact.FieldDataType, FieldDataType>();
            // Workflow Type is not restored from the artifact, matching the forward map that drops
            // it.
            config.CreateMap<FormArtifact.Workflow, Workflow>().ForMember(workflowObj => workflowObj.Type, exp => exp.Ignore());
        }

        private void CreatePreValueToPreValueArtifactMappings(IConfiguration config)
        {
            // Udi, Dependencies, Alias and Values are not mapped onto the prevalue source
            // artifact, and the source's Type is excluded, so none of them pass through this map.
            config.CreateMap<FieldPreValueSource, PreValueSourceArtifact>()
                .ForMember(x => x.Udi, exp => exp.Ignore())
                .ForMember(x => x.Dependencies, exp => exp.Ignore())
                .ForMember(x => x.Alias, exp => exp.Ignore())
                .ForMember(x => x.Values, exp => exp.Ignore())
                .ForSourceMember(preValueObj => preValueObj.Type, exp => exp.Ignore());
        }

        private void CreatePreValueArtifactToPreValueMappings(IConfiguration config)
        {
            // The rebuilt prevalue source gets no Type from the artifact.
            config.CreateMap<PreValueSourceArtifact, FieldPreValueSource>()
                .ForMember(preValueObj => preValueObj.Type, exp => exp.Ignore());
        }

        private void CreateFormDataSouceToDataSourceArtifactMappings(IConfiguration config)
        {
            // As with prevalue sources, the artifact's identity, dependency and alias members stay
            // unmapped, and the data source's Type is excluded.
            config.CreateMap<FormDataSource, DataSourceArtifact>()
               .ForMember(x => x.Udi, exp => exp.Ignore())
               .ForMember(x => x.Dependencies, exp => exp.Ignore())
               .ForMember(x => x.Alias, exp => exp.Ignore())
               .ForSourceMember(dataSourceObj => dataSourceObj.Type, exp => exp.Ignore());
        }

        private void CreateDataSourceArtifactToFormDataSourceMappings(IConfiguration config)
        {
            // The rebuilt data source gets no Type from the artifact.
            config.CreateMap<DataSourceArtifact, FormDataSource>()
                .ForMember(dataSourceObj => dataSourceObj.Type, exp => exp.Ignore());
        }
    }
}
