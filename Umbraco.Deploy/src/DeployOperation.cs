namespace Umbraco.Deploy
{
    /// <summary>
    /// Specifies the operation that is being executed.
    /// </summary>
    public enum DeployOperation
    {
        /// <summary>
        /// No operation was specified.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The backoffice is transferring artifacts.
        /// </summary>
        BackOfficeTransfer,

        /// <summary>
        /// The backoffice is restoring artifacts.
        /// </summary>
        BackOfficeRestore,

        /// <summary>
        /// Another operation is executing.
        /// </summary>
        Other
    }
}
