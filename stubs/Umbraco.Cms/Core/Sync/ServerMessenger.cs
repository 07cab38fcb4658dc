// Stand-in for the host CMS: the server messenger, which tells the other servers of a load-balanced site
// which caches to refresh, and its registration. The stand-in host runs one server, so there is no other
// server to tell.
using System;
using Umbraco.Core.Composing;
using Umbraco.Core.Configuration;
using Umbraco.Core.Logging;
using Umbraco.Core.Persistence;
using Umbraco.Core.Scoping;

namespace Umbraco.Core.Sync
{
    /// <summary>
    /// Tells the servers of the site which caches to refresh.
    /// </summary>
    public interface IServerMessenger
    { }

    /// <summary>
    /// A server messenger that keeps the instructions of a request in the database and sends them as one batch.
    /// </summary>
    public class BatchedDatabaseServerMessenger : IServerMessenger
    {
        public BatchedDatabaseServerMessenger(IRuntimeState runtime, IUmbracoDatabaseFactory databaseFactory, IScopeProvider scopeProvider,
            ISqlContext sqlContext, IProfilingLogger proflog, IGlobalSettings globalSettings, DatabaseServerMessengerOptions options)
        {
            // one server: no instruction has another server to go to
        }
    }

    public static class ServerMessengerCompositionExtensions
    {
        /// <summary>
        /// Sets the server messenger of the site (the last one set wins).
        /// </summary>
        public static void SetServerMessenger(this Composition composition, Func<IFactory, IServerMessenger> factory)
            => composition.RegisterUnique(factory);
    }
}
