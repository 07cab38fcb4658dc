/*
 * Defines the collection of IServiceConnector instances and an internal lazy builder that produces
 * it; the builder's This property returns the builder itself so inherited fluent methods return
 * the concrete builder type.
 */
using System.Collections.Generic;
using Umbraco.Core.Composing;
using Umbraco.Core.Deploy;

namespace Umbraco.Deploy.Connectors.ServiceConnectors.Services
{
    public class ServiceConnectorCollection : BuilderCollectionBase<IServiceConnector>
    {
        public ServiceConnectorCollection(IEnumerable<IServiceConnector> items)
            : base(items)
        { }
    }

    internal class ServiceConnectorCollectionBuilder : LazyCollectionBuilderBase<ServiceConnectorCollectionBuilder, ServiceConnectorCollection, IServiceConnector>
    {
        protected override ServiceConnectorCollectionBuilder This => this;
    }
}
