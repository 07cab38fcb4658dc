// Stand-in for the host CMS: suspends the host's indexing while work runs.
using Umbraco.Core.Logging;
using Umbraco.Examine;

namespace Umbraco.Web.Suspendable
{
    /// <summary>
    /// Suspends and resumes the host's indexers. Changes made while suspended are not indexed one
    /// by one, so the indexes are rebuilt when indexing resumes. The stand-in host indexes nothing
    /// on its own, so suspending only logs.
    /// </summary>
    public static class ExamineEvents
    {
        public static void SuspendIndexers(ILogger logger)
        {
            logger?.Info(typeof(ExamineEvents), "Suspend indexers.");
        }

        public static void ResumeIndexers(IndexRebuilder indexRebuilder, ILogger logger)
        {
            logger?.Info(typeof(ExamineEvents), "Resume indexers (rebuild).");
            indexRebuilder?.RebuildIndexes(false);
        }
    }
}
