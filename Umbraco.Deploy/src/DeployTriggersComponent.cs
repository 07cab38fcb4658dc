/*
 * Component that boots the disk entity service synchronously when the runtime initializes it.
 * Termination does nothing.
 */
using Umbraco.Core.Composing;

namespace Umbraco.Deploy
{
    public sealed class DeployTriggersComponent : IComponent
    {
        private readonly IDiskEntityService _diskEntityService;

        public DeployTriggersComponent(IDiskEntityService diskEntityService)
        {
            _diskEntityService = diskEntityService;
        }

        public void Initialize()
        {
            // Blocks on the async boot so Initialize returns only after booting finishes, and any
            // exception from the boot is rethrown here.
            _diskEntityService.BootAsync().GetAwaiter().GetResult();
        }

        public void Terminate()
        { }
    }
}
