/*
 * Holds the service connectors that DefaultServiceConnectorFactory maps by their UdiDefinition
 * attributes, and provides a lazy builder for that collection that is tied to a LightInject
 * service container.
 */
using System.Collections;
using System.Collections.Generic;
using LightInject;
using Umbraco.Core;
using Umbraco.Core.Deploy;
using Umbraco.Deploy.DI;

namespace Umbraco.Deploy.ServiceConnectors
{
    /// <summary>
    /// Represents the collection of <see cref="IServiceConnector"/>.
    /// </summary>
    public class ServiceConnectorCollection : BuilderCollectionBase<IServiceConnector>
    {
        public ServiceConnectorCollection(IEnumerable<IServiceConnector> items)
            : base(items)
        { }
    }

    internal class ServiceConnectorCollectionBuilder : LazyCollectionBuilderBase<ServiceConnectorCollectionBuilder, ServiceConnectorCollection, IServiceConnector>
    {
        public ServiceConnectorCollectionBuilder(IServiceContainer container)
            : base(container)
        { }

        /// <summary>
        /// Returning itself lets the inherited builder methods return this concrete builder type.
        /// </summary>
        protected override ServiceConnectorCollectionBuilder This => this;
    }
}
