using Umbraco.Web.Scheduling;

namespace Umbraco.Deploy.Hacks
{
    /// <summary>
    /// Exposes StartUp on the runner type as an extension method.
    /// </summary>
    public static class BackgroundTaskRunnerExtensions
    {
        /// <summary>
        /// Starts up the background task runner.
        /// </summary>
        /// <param name="backgroundTaskRunner">Background task runner to target</param>
        public static void StartUp(this BackgroundTaskRunner<IBackgroundTask> backgroundTaskRunner) => backgroundTaskRunner.StartUp();
    }
}
