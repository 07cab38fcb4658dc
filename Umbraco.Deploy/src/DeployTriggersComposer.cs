/*
 * Registers DeployTriggersComponent after user composers, and only when the runtime level is Run
 * or higher.
 */
using Umbraco.Core;
using Umbraco.Core.Composing;

namespace Umbraco.Deploy
{
    [RuntimeLevel(MinLevel = RuntimeLevel.Run)]
    [ComposeAfter(typeof(IUserComposer))]
    public sealed class DeployTriggersComposer : ComponentComposer<DeployTriggersComponent>
    { }
}
