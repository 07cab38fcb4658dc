// Stand-in for the host CMS: suspends the host's scheduled publishing while work runs.
namespace Umbraco.Web.Suspendable
{
    /// <summary>
    /// Suspends and resumes the host's scheduled publishing. The stand-in host keeps the schedules of documents but
    /// runs no scheduled publishing, so there is nothing to suspend.
    /// </summary>
    public static class ScheduledPublishing
    {
        public static void Suspend()
        {
        }

        public static void Resume()
        {
        }
    }
}
