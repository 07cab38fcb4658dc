// Stand-in for SignalR (the host's real-time messaging): the objects on which server code calls client methods.
using System;
using System.Dynamic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    /// <summary>
    /// Implements a client interface: each call is sent to the hub's connections.
    /// </summary>
    internal class ClientProxy : RealProxy
    {
        private readonly Action<string, object[]> _send;

        public ClientProxy(Type clientType, Action<string, object[]> send)
            : base(clientType)
        {
            _send = send;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage) msg;
            _send(call.MethodName, call.InArgs);
            var returnType = (call.MethodBase as MethodInfo)?.ReturnType;
            var result = returnType == typeof(Task) ? Task.FromResult(0) : null;
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>
    /// A dynamic client: each method called on it is sent to the hub's connections.
    /// </summary>
    internal class DynamicClients : DynamicObject
    {
        private readonly ConnectionManager _connectionManager;
        private readonly string _hubName;

        public DynamicClients(ConnectionManager connectionManager, string hubName)
        {
            _connectionManager = connectionManager;
            _hubName = hubName;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            _connectionManager.Send(_hubName, binder.Name, args);
            result = Task.FromResult(0);
            return true;
        }
    }
}
