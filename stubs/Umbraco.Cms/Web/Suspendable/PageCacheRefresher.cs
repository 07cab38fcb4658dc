// Stand-in for the host CMS: suspends the refreshing of the host's page cache while work runs.
namespace Umbraco.Web.Suspendable
{
    /// <summary>
    /// Suspends and resumes the refreshing of the host's document (page) cache. The stand-in host's cache reads the
    /// documents from their store and is never refreshed, so there is nothing to suspend.
    /// </summary>
    public static class PageCacheRefresher
    {
        public static void SuspendDocumentCache()
        {
        }

        public static void ResumeDocumentCache()
        {
        }
    }
}
