// Stand-in for the host CMS: suspends the application's reaction to changes of its files (a restart).
using System;
using System.Threading;

namespace Umbraco.Core
{
    /// <summary>
    /// While a suspension is open, changes to the application's files do not restart it.
    /// </summary>
    public static class ChangesMonitor
    {
        private static int _suspensions;

        /// <summary>
        /// Opens a suspension; disposing it closes it.
        /// </summary>
        public static IDisposable Suspended()
        {
            Interlocked.Increment(ref _suspensions);
            return new Suspension();
        }

        private class Suspension : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    Interlocked.Decrement(ref _suspensions);
            }
        }
    }
}
