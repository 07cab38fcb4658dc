/*
 * Event data carrying a disk-triggered result and, optionally, an exception type name, both
 * read-only after construction.
 */
using System;
using Umbraco.Deploy.Disk;

namespace Umbraco.Deploy.Events
{
    /// <summary>
    /// Event args for disk triggered
    /// </summary>
    public class DiskTriggeredEventArgs : EventArgs
    {
        public DiskTriggeredEventArgs(DiskTriggeredResult result, string exceptionType = null)
        {
            Result = result;
            // Stays null when no exception type is given.
            ExceptionType = exceptionType;
        }

        public DiskTriggeredResult Result { get; }

        public string ExceptionType { get; }
    }
}
