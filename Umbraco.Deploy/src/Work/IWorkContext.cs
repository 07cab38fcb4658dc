using System;
using System.Collections.Generic;
using Umbraco.Deploy.Exceptions;

namespace Umbraco.Deploy.Work
{
    /// <summary>
    /// Represents a work context.
    /// </summary>
    /// <remarks>
    /// <para>A work context is a per work item live instance.</para>
    /// </remarks>
    public interface IWorkContext
    {
        /// <summary>
        /// Tells the context that is executing.
        /// </summary>
        void Executing();

        /// <summary>
        /// Reports progress.
        /// </summary>
        /// <param name="comment">The progress comment.</param>
        /// <param name="percent">The progress percent.</param>
        /// <param name="mismatchList">The progress mismatch list.</param>
        void Report(string comment, int percent = -1, IEnumerable<SchemaMismatchException.MismatchDetails> mismatchList = null);

        /// <summary>
        /// Touches the context.
        /// </summary>
        /// <returns>A value indicating whether to stop de-queue and process the work item.</returns>
        /// <remarks>
        /// <para>Updates the last probe time, and returns false is the context has been cancelled,
        /// meaning that the previous call to Touch() failed, which meant that the item has timeouted,
        /// or was completed, or killed.</para>
        /// </remarks>
        bool Touch();

        /// <summary>
        /// Executes an action block.
        /// </summary>
        /// <param name="action">The action block.</param>
        /// <returns>A value indicating whether to continue to execute the next action block.</returns>
        /// <remarks>
        /// <para>Returns false if an error has occurred.</para>
        /// </remarks>
        bool TryDo(Action action);

        /// <summary>
        /// Gets a dictionary that can be used to store work item status information.
        /// </summary>
        IDictionary<string, object> Items { get; }
    }
}
