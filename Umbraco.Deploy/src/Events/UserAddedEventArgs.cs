/*
 * Event data pairing a list of file strings with a message; both properties stay settable after
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Umbraco.Deploy.Events
{
    internal class UserAddedEventArgs : EventArgs
    {
        public UserAddedEventArgs(List<string> files, string message)
        {
            Files = files;
            Message = message;
        }

        public List<string> Files { get; set; }

        public string Message { get; set; }
    }
}
