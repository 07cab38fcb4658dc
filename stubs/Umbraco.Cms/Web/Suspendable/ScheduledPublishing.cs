// Stand-in for the host CMS: suspends the host's scheduled publishing while work runs.
namespace Umbraco.Web.Suspendable
{
    /// <summary>
    /// Suspends and resumes the host's scheduled publishing.
    /// </summary>
    public static class ScheduledPublishing
    {
        private static readonly object Locker = new object();
        private static bool _suspended;

        /// <summary>
        /// Gets whether scheduled publishing may run (it is not suspended).
        /// </summary>
        internal static bool CanRun
        {
            get
            {
                lock (Locker)
                {
                    return _suspended == false;
                }
            }
        }

        public static void Suspend()
        {
            lock (Locker)
            {
                _suspended = true;
            }
        }

        public static void Resume()
        {
            lock (Locker)
            {
                _suspended = false;
            }
        }
    }
}
