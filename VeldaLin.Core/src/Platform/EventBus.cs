/*
 * Delivers each published event, on the publishing thread, to the handlers subscribed to its type
 * at that moment, in subscription order. The handler lists are copied on every change, so a handler
 * may subscribe or unsubscribe while an event is being delivered. A handler that throws is logged
 * and the remaining handlers still run. Handlers are held strongly until their token is disposed.
 */
using System;
using System.Collections.Generic;

namespace VeldaLin.Platform
{
    public sealed class EventBus : IEventBus
    {
        private readonly object _gate = new object();
        private readonly Dictionary<Type, Subscription[]> _handlers = new Dictionary<Type, Subscription[]>();

        public IDisposable Subscribe<T>(Action<T> handler) where T : IAppEvent
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            var subscription = new Subscription(this, typeof(T), e => handler((T)e));
            lock (_gate)
            {
                _handlers.TryGetValue(typeof(T), out var list);
                var grown = new Subscription[(list?.Length ?? 0) + 1];
                list?.CopyTo(grown, 0);
                grown[grown.Length - 1] = subscription;
                _handlers[typeof(T)] = grown;
            }
            return subscription;
        }

        /// <summary>
        /// Goes to the subscribers of the event's own type, so an event published through a base
        /// type still reaches them; a null event is ignored.
        /// </summary>
        public void Publish<T>(T appEvent) where T : IAppEvent
        {
            if (appEvent == null)
                return;
            Subscription[] list;
            lock (_gate)
                _handlers.TryGetValue(appEvent.GetType(), out list);
            if (list == null)
                return;
            foreach (var subscription in list)
            {
                try { subscription.Handler(appEvent); }
                catch (Exception ex) { Logger.Error(ex, "Handler of " + appEvent.GetType().Name + " failed"); }
            }
        }

        public bool HasSubscribers<T>() where T : IAppEvent
        {
            lock (_gate)
                return _handlers.ContainsKey(typeof(T));
        }

        private void Remove(Subscription subscription)
        {
            lock (_gate)
            {
                if (!_handlers.TryGetValue(subscription.EventType, out var list))
                    return;
                int i = Array.IndexOf(list, subscription);
                if (i < 0)
                    return;
                if (list.Length == 1)
                {
                    _handlers.Remove(subscription.EventType);
                    return;
                }
                var shrunk = new Subscription[list.Length - 1];
                Array.Copy(list, 0, shrunk, 0, i);
                Array.Copy(list, i + 1, shrunk, i, list.Length - i - 1);
                _handlers[subscription.EventType] = shrunk;
            }
        }

        private sealed class Subscription : IDisposable
        {
            private readonly EventBus _bus;
            public readonly Type EventType;
            public readonly Action<object> Handler;

            public Subscription(EventBus bus, Type eventType, Action<object> handler)
            {
                _bus = bus;
                EventType = eventType;
                Handler = handler;
            }

            /// <summary>A second Dispose finds nothing to remove.</summary>
            public void Dispose() => _bus.Remove(this);
        }
    }
}
