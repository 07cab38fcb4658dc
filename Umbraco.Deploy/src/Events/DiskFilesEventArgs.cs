using System;
using System.Collections.Generic;
using Umbraco.Deploy.Disk;

namespace Umbraco.Deploy.Events
{
    /// <summary>
    /// Event args for tracking the addition of a disk file and its associated user details.
    /// </summary>
    public class DiskFilesEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the references as given, without copying; a lazy sequence is enumerated each time
        /// References is read.
        /// </summary>
        public DiskFilesEventArgs(IEnumerable<DiskFileReference> references, string userEmail, string userName)
        {
            References = references;
            UserEmail = userEmail;
            UserName = userName;
        }

        public IEnumerable<DiskFileReference> References { get; }

        public string UserEmail { get; }

        public string UserName { get; }
    }
}
