using System.Text;

namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// A work item that also writes a text log of its operations, exposed through Log.
    /// </summary>
    internal interface ILoggingWorkItem : IWorkItem
    {
        /// <summary>
        /// Gets a string builder that can be used to report work operations.
        /// </summary>
        StringBuilder LogBuilder { get; }

        /// <summary>
        /// Gets or sets a value indicating whether to log work operations.
        /// </summary>
        bool EnableLogging { get; set; }

        /// <summary>
        /// Appends a value to the log.
        /// </summary>
        /// <param name="value">The value to append.</param>
        /// <remarks>
        /// <para>No-op if logging is not enabled.</para>
        /// </remarks>
        void AppendLog(string value);

        /// <summary>
        /// Appends a value to the log.
        /// </summary>
        /// <param name="format">The value to append, as a composite string format.</param>
        /// <param name="args">The composite string format arguments.</param>
        /// <remarks>
        /// <para>No-op if logging is not enabled.</para>
        /// </remarks>
        void AppendLog(string format, params object[] args);

        /// <summary>
        /// Appends a new line to the log.
        /// </summary>
        /// <remarks>
        /// <para>No-op if logging is not enabled.</para>
        /// </remarks>
        void AppendLogLine();

        /// <summary>
        /// Appends a value, followed by a new line, to the log.
        /// </summary>
        /// <param name="value">The value to append.</param>
        /// <remarks>
        /// <para>No-op if logging is not enabled.</para>
        /// </remarks>
        void AppendLogLine(string value);

        /// <summary>
        /// Appends a value, followed by a new line, to the log.
        /// </summary>
        /// <param name="format">The value to append, as a composite string format.</param>
        /// <param name="args">The composite string format arguments.</param>
        /// <remarks>
        /// <para>No-op if logging is not enabled.</para>
        /// </remarks>
        void AppendLogLine(string format, params object[] args);

        /// <summary>
        /// Gets the log.
        /// </summary>
        string Log { get; }
    }
}
