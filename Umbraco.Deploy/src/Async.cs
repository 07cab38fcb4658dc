using System.Threading.Tasks;

namespace Umbraco.Deploy
{
    /// <summary>
    /// Helpers for asynchronous code.
    /// </summary>
    public static class Async
    {
        /// <summary>
        /// Gets a task that has already completed successfully.
        /// </summary>
        public static Task CompletedTask { get; } = Task.FromResult(0);
    }
}
