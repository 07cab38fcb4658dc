// Stand-in for the host CMS: suspends the host's indexing while work runs.
using Umbraco.Core.Logging;
using Umbraco.Examine;

namespace Umbraco.Web.Suspendable
{
    /// <summary>
    /// Suspends and resumes the host's indexers. Changes made while suspended are not indexed one
    /// by one, so the indexes are rebuilt when indexing resumes.
    /// </summary>
    public static class ExamineEvents
    {
        private static readonly object Locker = new object();
        private static bool _suspended;

        /// <summary>
        /// Gets whether index changes may be handled now (indexing is not suspended).
        /// </summary>
        internal static bool CanIndex
        {
            get
            {
                lock (Locker)
                {
                    return _suspended == false;
                }
            }
        }

        public static void SuspendIndexers(ILogger logger)
        {
            logger?.Info(typeof(ExamineEvents), "Suspend indexers.");
            lock (Locker)
            {
                _suspended = true;
            }
        }

        public static void ResumeIndexers(IndexRebuilder indexRebuilder, ILogger logger)
        {
            lock (Locker)
            {
                _suspended = false;
            }

            logger?.Info(typeof(ExamineEvents), "Resume indexers (rebuild).");
            indexRebuilder?.RebuildIndexes(false);
        }
    }
}
