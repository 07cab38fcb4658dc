using Umbraco.Core;
using Umbraco.Core.ObjectResolution;
using Umbraco.Core.Sync;
using Umbraco.Web;

namespace Umbraco.Deploy.Cloud.Customizations
{
    /// <summary>
    /// Some extra coldboot options to append for Umbraco Cloud
    /// </summary>
    internal static class DisableColdBootStartupOptions
    {
        /// <summary>
        /// Configures the application to use the BatchedDatabaseServerMessenger.
        /// </summary>
        public static void Enable(ApplicationContext applicationContext)
        {
            // The second argument is passed as true; messages to other servers go through the
            // database in batches.
            ServerMessengerResolver.Current.SetServerMessenger(
                new BatchedDatabaseServerMessenger(
                    applicationContext,
                    true,
                    new DatabaseServerMessengerOptions()));
        }
    }
}
