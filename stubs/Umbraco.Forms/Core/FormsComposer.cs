// Stand-in for the host's forms add-on: registers its storages, services and provider collections in the container,
// as the add-on does when the site composes.
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Forms.Core.Data;
using Umbraco.Forms.Core.Data.Storage;
using Umbraco.Forms.Core.Providers;
using Umbraco.Forms.Core.Services;
using Umbraco.Forms.Data.Storage;

namespace Umbraco.Forms.Core
{
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    public class FormsComposer : ICoreComposer
    {
        public void Compose(Composition composition)
        {
            // the definitions as files
            composition.RegisterUnique<IFormStorage, FormStorage>();
            composition.RegisterUnique<IWorkflowStorage, WorkflowStorage>();
            composition.RegisterUnique<IDataSourceStorage, DataSourceStorage>();
            composition.RegisterUnique<IPrevalueSourceStorage, PrevalueSourceStorage>();
            composition.RegisterUnique<IPreValueTextFileStorage, PreValueTextFileStorage>();

            // the definitions in the database
            composition.RegisterUnique<IFormService, FormService>();
            composition.RegisterUnique<IWorkflowServices, WorkflowServices>();
            composition.RegisterUnique<IDataSourceService, DataSourceService>();
            composition.RegisterUnique<IPrevalueSourceService, PrevalueSourceService>();
            composition.RegisterUnique<IFolderService, FolderService>();

            // the providers found in the site's assemblies
            composition.WithCollectionBuilder<FieldCollectionBuilder>().Add(() => composition.TypeLoader.GetTypes<FieldType>());
            composition.WithCollectionBuilder<WorkflowCollectionBuilder>().Add(() => composition.TypeLoader.GetTypes<WorkflowType>());
            composition.WithCollectionBuilder<DataSourceCollectionBuilder>().Add(() => composition.TypeLoader.GetTypes<FormDataSourceType>());
            composition.WithCollectionBuilder<FieldPreValueSourceCollectionBuilder>().Add(() => composition.TypeLoader.GetTypes<FieldPreValueSourceType>());
        }
    }
}
