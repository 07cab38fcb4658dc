// Stand-in for the host CMS: suspends the refreshing of the host's page cache while work runs.
namespace Umbraco.Web.Suspendable
{
    /// <summary>
    /// Suspends and resumes the refreshing of the host's document (page) cache.
    /// </summary>
    public static class PageCacheRefresher
    {
        private static readonly object Locker = new object();
        private static bool _suspended;

        /// <summary>
        /// Gets whether the document cache may be refreshed (it is not suspended).
        /// </summary>
        internal static bool CanRefreshDocumentCache
        {
            get
            {
                lock (Locker)
                {
                    return _suspended == false;
                }
            }
        }

        public static void SuspendDocumentCache()
        {
            lock (Locker)
            {
                _suspended = true;
            }
        }

        public static void ResumeDocumentCache()
        {
            lock (Locker)
            {
                _suspended = false;
            }
        }
    }
}
