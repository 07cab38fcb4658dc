// Stand-in for the host CMS: the components, initialized in order and terminated in reverse order.
using System.Collections.Generic;
using System.Linq;
using Umbraco.Core.Logging;

namespace Umbraco.Core.Composing
{
    public class ComponentCollection : BuilderCollectionBase<IComponent>
    {
        private readonly ILogger _logger;

        /// <summary>
        /// This stub takes a plain ILogger and writes one debug line per component, whereas
        /// Umbraco's collection takes an IProfilingLogger and times the initialization of each
        /// component.
        /// </summary>
        public ComponentCollection(IEnumerable<IComponent> items, ILogger logger)
            : base(items)
        {
            _logger = logger;
        }

        public void Initialize()
        {
            foreach (var component in this)
            {
                _logger.Debug<ComponentCollection>("Initializing {ComponentType}.", component.GetType().FullName);
                component.Initialize();
            }
        }

        public void Terminate()
        {
            foreach (var component in this.Reverse())
            {
                try
                {
                    _logger.Debug<ComponentCollection>("Terminating {ComponentType}.", component.GetType().FullName);
                    component.Terminate();
                }
                catch (System.Exception e)
                {
                    _logger.Error<ComponentCollection>(e, "Component {ComponentType} failed to terminate.", component.GetType().FullName);
                }
            }
        }
    }

    /// <summary>
    /// The components in the order the composers appended them; a component appended twice runs once.
    /// </summary>
    public class ComponentCollectionBuilder : OrderedCollectionBuilderBase<ComponentCollectionBuilder, ComponentCollection, IComponent>
    {
        protected override ComponentCollectionBuilder This => this;

        public override ComponentCollection CreateCollection(IFactory factory)
            => new ComponentCollection(CreateItems(factory), factory.GetInstance<ILogger>());
    }
}
