/*
 * Composer ordered after DeployComposer and applied only at runtime level Run or above. Its
 * Compose method adds nothing to the composition.
 */
using Umbraco.Core;
using Umbraco.Core.Composing;

namespace Umbraco.Deploy
{
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(DeployComposer))]
    public class PostDeployComposer : IComposer
    {
        public void Compose(Composition composition)
        {
          
        }
    }
}
