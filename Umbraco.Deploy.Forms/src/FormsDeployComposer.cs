/*
 * Binds IFormDataSource to the Forms FormDataSource implementation and adds FormsMap to the
 * mapping definitions, at Run level or above and after the Deploy composer.
 */
using Umbraco.Core;
using Umbraco.Core.Mapping;
using Umbraco.Core.Composing;
using Umbraco.Forms.Core.Interfaces;

namespace Umbraco.Deploy.Forms
{
    [RuntimeLevel(MinLevel = global::Umbraco.Core.RuntimeLevel.Run)]
    [ComposeAfter(typeof(DeployComposer))]
    public class FormsDeployComposer : IComposer
    {
        public void Compose(Composition composition)
        {
            composition.Register<IFormDataSource, global::Umbraco.Forms.Core.FormDataSource>();
            composition.WithCollectionBuilder<MapDefinitionCollectionBuilder>()
                .Add<FormsMap>();
        }
    }
}
