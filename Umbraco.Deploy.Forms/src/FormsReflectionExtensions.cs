using System;

namespace Umbraco.Deploy.Core
{
    /// <summary>
    /// The forms of the <see cref="ReflectionUtility"/> helpers that the forms compatibility code calls on the forms
    /// add-on's services, whose members differ between versions of the add-on.
    /// </summary>
    internal static class FormsReflectionExtensions
    {
        /// <summary>
        /// Calls an instance method of an object, chosen by name and by the arguments given.
        /// </summary>
        public static object CallMethod(this object obj, string methodName, params object[] args)
            => ReflectionUtility.CallMethod(obj, methodName, args);

        /// <summary>
        /// Subscribes a handler to an event of a service, declared by the service type.
        /// </summary>
        public static void AddEventHandler<TService, TEventArgs>(this TService service, string eventName, Action<object, TEventArgs> handler)
            => ReflectionUtility.AddEventHandler(typeof(TService), typeof(TEventArgs), service, eventName, handler);
    }
}
