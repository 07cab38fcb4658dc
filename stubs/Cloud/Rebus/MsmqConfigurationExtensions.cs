// Stand-in for the MSMQ transport of the message bus (the Rebus.Msmq package, not to be had here): the queues
// are folders on this machine, served by the bus' file-system transport, under the folder that the app
// setting "Umbraco.Cloud.Deploy.MsmqFolder" names ("~/" is the application's folder, the site's). The queues of the
// receiving servers exist on a server: here a queue's folder is made when a message is first sent to it.
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Rebus.Messages;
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

            if (folder.StartsWith("~/"))
            {
                folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder.Substring(2));
            }

            configurer.UseFileSystemAsOneWayClient(folder);
            configurer.Decorate(c => new ReceiverQueues(c.Get<ITransport>()));
        }

        /// <summary>
        /// Makes the queue of the receiver before it sends to it.
        /// </summary>
        private class ReceiverQueues : ITransport
        {
            private readonly ITransport _inner;

            public ReceiverQueues(ITransport inner) => _inner = inner;

            public string Address => _inner.Address;

            public void CreateQueue(string address) => _inner.CreateQueue(address);

            public Task Send(string destinationAddress, TransportMessage message, ITransactionContext context)
            {
                _inner.CreateQueue(destinationAddress);
                return _inner.Send(destinationAddress, message, context);
            }

            public Task<TransportMessage> Receive(ITransactionContext context, CancellationToken cancellationToken)
                => _inner.Receive(context, cancellationToken);
        }
    }
}
