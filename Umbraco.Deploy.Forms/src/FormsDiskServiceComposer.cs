/*
 * Registers exactly one Forms disk-service component for Deploy, after the Deploy composer,
 * choosing the database-backed variant when Forms stores its data in the database.
 */
using Umbraco.Core;
using Umbraco.Core.Composing;
using Umbraco.Forms.Core;

namespace Umbraco.Deploy.Forms
{
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(DeployComposer))]
    public class FormsDiskServiceComposer : IComposer
    {
        public void Compose(Composition composition)
        {
            // Skips registration unless the runtime is fully running, even though the attribute
            // already sets this minimum level.
            if (composition.RuntimeState.Level != RuntimeLevel.Run) return;

            if (Umbraco.Forms.Core.Configuration.StoreUmbracoFormsInDb)
                composition.Components().Append<FormsDiskServiceDbComponent>();
            else
                composition.Components().Append<FormsDiskServiceComponent>();
        }
    }
}
