namespace Umbraco.Deploy.Cloud.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using LightInject;
    using Rebus.Activation;
    using Rebus.Bus;
    using Rebus.Handlers;
    using Rebus.Transport;

    /// <summary>
    /// Lets the bus find its message handlers in a LightInject container, and puts the started bus into
    /// that container. The handlers of one message live in a scope that ends with the message's
    /// transaction.
    /// </summary>
    public class UmbracoRebusLightInjectAdaptor : IContainerAdapter
    {
        private readonly IServiceContainer _container;

        public UmbracoRebusLightInjectAdaptor(IServiceContainer container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public Task<IEnumerable<IHandleMessages<TMessage>>> GetHandlers<TMessage>(TMessage message, ITransactionContext transactionContext)
        {
            var scope = _container.BeginScope();
            transactionContext.OnDisposed(context => scope.Dispose());

            IEnumerable<IHandleMessages<TMessage>> handlers = _container.GetAllInstances<IHandleMessages<TMessage>>().ToList();
            return Task.FromResult(handlers);
        }

        /// <summary>
        /// Registers the bus, so that IBus resolves to it.
        /// </summary>
        public void SetBus(IBus bus)
        {
            _container.RegisterInstance(bus);
        }
    }
}
