using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a context cache backed by an <see cref="IDeployContext"/>.
    /// </summary>
    public sealed class DeployContextCache : DictionaryCache
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeployContextCache"/> class.
        /// </summary>
        /// <param name="deployContext">The deploy context.</param>
        public DeployContextCache(IDeployContext deployContext)
            : base(deployContext.Items, "ContextCache.")
        { }
    }
}
