/*
 * Event data bundling a work context with a cancellation token, so handlers receive both together.
 */
using System;
using System.Threading;
using Umbraco.Deploy.Work;

namespace Umbraco.Deploy.Events
{
    internal class WorkItemEventArgs : EventArgs
    {
        public WorkItemEventArgs(IWorkContext context, CancellationToken token)
        {
            Context = context;
            Token = token;
        }

        public IWorkContext Context { get; }

        public CancellationToken Token { get; }
    }
}
