// Stand-in for the host CMS: how the events of the host's services are dispatched within a scope.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Umbraco.Core.Events
{
    /// <summary>
    /// An event raised by a service: the sender, the arguments, and the name of the event.
    /// </summary>
    public interface IEventDefinition
    {
        object Sender { get; }

        object Args { get; }

        string EventName { get; }

        /// <summary>
        /// Raises the event to its handlers.
        /// </summary>
        void RaiseEvent();
    }

    /// <summary>
    /// An event raised by a typed sender, with the handlers it was raised to.
    /// </summary>
    public class EventDefinition<TSender, TEventArgs> : IEventDefinition
    {
        private readonly TypedEventHandler<TSender, TEventArgs> _handler;

        public EventDefinition(TypedEventHandler<TSender, TEventArgs> handler, TSender sender, TEventArgs args, string eventName)
        {
            _handler = handler;
            Sender = sender;
            Args = args;
            EventName = eventName;
        }

        public object Sender { get; }

        public object Args { get; }

        public string EventName { get; }

        public void RaiseEvent() => _handler?.Invoke((TSender) Sender, (TEventArgs) Args);
    }

    /// <summary>
    /// Dispatches the events that the services raise within a scope.
    /// </summary>
    public interface IEventDispatcher
    {
        /// <summary>
        /// Dispatches a cancelable event at once, and tells whether it was cancelled.
        /// </summary>
        bool DispatchCancelable<TSender, TArgs>(TypedEventHandler<TSender, TArgs> eventHandler, TSender sender, TArgs args, string eventName)
            where TArgs : CancellableEventArgs;

        /// <summary>
        /// Dispatches an event, at once or when the scope exits.
        /// </summary>
        void Dispatch<TSender, TArgs>(TypedEventHandler<TSender, TArgs> eventHandler, TSender sender, TArgs args, string eventName);

        /// <summary>
        /// Gets the events that were dispatched and not raised yet.
        /// </summary>
        IEnumerable<IEventDefinition> GetEvents();

        /// <summary>
        /// Handles the exit of the scope, completed or not.
        /// </summary>
        void ScopeExit(bool completed);
    }

    /// <summary>
    /// Raises cancelable events at once, and queues the others until the scope exits: when it completes, the
    /// queued events are given to <see cref="ScopeExitCompleted"/>; when it does not, they are dropped.
    /// </summary>
    public abstract class QueuingEventDispatcherBase : IEventDispatcher
    {
        private readonly List<IEventDefinition> _events = new List<IEventDefinition>();

        public bool DispatchCancelable<TSender, TArgs>(TypedEventHandler<TSender, TArgs> eventHandler, TSender sender, TArgs args, string eventName)
            where TArgs : CancellableEventArgs
        {
            eventHandler?.Invoke(sender, args);
            return args.Cancel;
        }

        public void Dispatch<TSender, TArgs>(TypedEventHandler<TSender, TArgs> eventHandler, TSender sender, TArgs args, string eventName)
        {
            lock (_events)
                _events.Add(new EventDefinition<TSender, TArgs>(eventHandler, sender, args, eventName));
        }

        public IEnumerable<IEventDefinition> GetEvents()
        {
            lock (_events)
                return _events.ToArray();
        }

        public void ScopeExit(bool completed)
        {
            IEventDefinition[] events;
            lock (_events)
            {
                events = _events.ToArray();
                _events.Clear();
            }
            if (completed) ScopeExitCompleted(events);
        }

        /// <summary>
        /// Handles the events queued in a scope that completed.
        /// </summary>
        protected abstract void ScopeExitCompleted(IEnumerable<IEventDefinition> events);
    }
}
