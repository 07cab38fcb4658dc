/*
 * Picks the Forms disk component at Run level: the database-backed variant when Forms are stored
 * in the database, the file-based one otherwise. It then appends the transfer service component,
 * and runs after the Deploy composer and before the post-deploy composer.
 */
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Deploy.Connectors.ServiceConnectors;
using Umbraco.Forms.Core;
using Umbraco.Forms.Core.Data.Storage;
using Umbraco.Forms.Data.Storage;

namespace Umbraco.Deploy.Forms
{
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(DeployComposer))]
    [ComposeBefore(typeof(PostDeployComposer))]
    public class FormsDiskAndTransferComposer : IComposer
    {
        public void Compose(Composition composition)
        {
            if (composition.RuntimeState.Level == RuntimeLevel.Run)
            {
                if (global::Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb)
                {
                    composition.Components()
                        .Append<FormsDiskServiceDbComponent>();
                }
                else
                {
                    composition.Components()
                        .Append<FormsDiskServiceComponent>();
                }
            }
            
            // Appended outside the level check, so it is added whenever Compose runs.
            composition.Components()
                .Append<FormsTransferServiceComponent>();
        }
    }
}
