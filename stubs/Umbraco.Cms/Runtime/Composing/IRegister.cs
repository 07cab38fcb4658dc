// Stand-in for the host CMS: registering services with the container.
using System;

namespace Umbraco.Core.Composing
{
    /// <summary>
    /// Registers services. For a service type registered more than once, the last registration wins.
    /// </summary>
    public interface IRegister
    {
        void Register(Type serviceType, Lifetime lifetime = Lifetime.Transient);

        void Register(Type serviceType, Type implementingType, Lifetime lifetime = Lifetime.Transient);

        void Register<TService>(Func<IFactory, TService> factory, Lifetime lifetime = Lifetime.Transient)
            where TService : class;

        void RegisterInstance(Type serviceType, object instance);
    }
}
