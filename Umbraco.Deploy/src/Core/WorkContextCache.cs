using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// Provides a context cache backed by an <see cref="IWorkContext"/>.
    /// </summary>
    public sealed class WorkContextCache : DictionaryCache
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkContextCache"/> class.
        /// </summary>
        /// <param name="workContext">The work context.</param>
        public WorkContextCache(IWorkContext workContext)
            : base(workContext.Items, "ContextCache.")
        { }
    }
}
