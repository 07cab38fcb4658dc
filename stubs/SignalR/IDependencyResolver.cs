// Stand-in for SignalR (the host's real-time messaging): the resolver of SignalR's own services.
using System;
using System.Collections.Generic;

namespace Microsoft.AspNet.SignalR
{
    public interface IDependencyResolver : IDisposable
    {
        object GetService(Type serviceType);

        IEnumerable<object> GetServices(Type serviceType);

        void Register(Type serviceType, Func<object> activator);

        void Register(Type serviceType, IEnumerable<Func<object>> activators);
    }
}
