namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// Represents the run status of a work item.
    /// </summary>
    public enum WorkStatus : byte
    {
        /// <summary>
        /// The enum is byte-sized and numbered explicitly, so stored or transmitted values stay
        /// valid only if the numbers are kept.
        /// </summary>
        Unknown = 0,
        New = 1,
        Executing = 2,
        /// <summary>
        /// Completed, Failed, Cancelled, TimedOut and Mismatch end a work item.
        /// </summary>
        Completed = 3,
        Failed = 4,
        Cancelled = 5,
        TimedOut = 6,
        /// <summary>
        /// Work stopped because of schema mismatches, which IWorkProgressReport.MismatchList
        /// describes.
        /// </summary>
        Mismatch = 7,
        /// <summary>
        /// The work ended successfully (Completed is the status that work items set).
        /// </summary>
        Success = 9,
        /// <summary>
        /// The work ended with an error that was reported elsewhere.
        /// </summary>
        Errored = 10
    }
}
