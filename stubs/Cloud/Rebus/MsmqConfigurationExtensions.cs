// Stand-in for the MSMQ transport of the message bus (the Rebus.Msmq package, not to be had here): the queues
// are folders on this machine, served by the bus' file-system transport, under the folder that the app
// setting "Umbraco.Cloud.Deploy.MsmqFolder" names.
using System.Configuration;
using Rebus.Transport;
using Rebus.Transport.FileSystem;

namespace Rebus.Config
{
    public static class MsmqConfigurationExtensions
    {
        /// <summary>
        /// The app setting that names the folder which holds the queues.
        /// </summary>
        public const string FolderSetting = "Umbraco.Cloud.Deploy.MsmqFolder";

        /// <summary>
        /// Configures the bus to send only (it has no input queue) to the queues in the folder of the setting.
        /// </summary>
        public static void UseMsmqAsOneWayClient(this StandardConfigurer<ITransport> configurer)
        {
            var folder = ConfigurationManager.AppSettings[FolderSetting];
            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new ConfigurationErrorsException($"The app setting {FolderSetting} must name the folder of the message queues.");
            }

            configurer.UseFileSystemAsOneWayClient(folder);
        }
    }
}
