namespace Umbraco.Deploy.Disk
{
    /// <summary>
    /// Represents the result of an operation triggered by a file change.
    /// </summary>
    public enum DiskTriggeredResult
    {
        Succeeded,
        Failed,
        /// <summary>
        /// The triggering operation should be run again.
        /// </summary>
        Retry
    }
}
