/*
 * Applies WPF collection synchronization as soon as it can while keeping BindingOperations calls
 * on the UI dispatcher thread. Configure registers EnableFor and DisableFor as callbacks. Route
 * applies a request immediately when there is no application dispatcher or the caller is already
 * on it with nothing queued, and otherwise queues the request. A single background-priority Drain
 * then applies the queued requests, and the _scheduled flag keeps more than one drain from being
 * queued at a time.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace VeldaLin.Platform
{
    // Applies WPF collection synchronization on the dispatcher thread. Registrations that arrive on other
    // threads are queued and applied by the next Drain pass.
    public static class WpfCollectionSynchronization
    {
        private static readonly ConcurrentQueue<PendingRegistration> Pending = new ConcurrentQueue<PendingRegistration>();

        /// <summary>
        /// Guards against registering the callbacks more than once.
        /// </summary>
        private static bool _isConfigured;

        /// <summary>
        /// The value is 0 when no drain is queued and 1 when one is. It is changed only through
        /// Interlocked.
        /// </summary>
        private static int _scheduled;

        public static void Configure()
        {
            if (_isConfigured) return;
            _isConfigured = true;

            CollectionSynchronization.Configure(EnableFor, DisableFor);
        }

        private static void EnableFor(IEnumerable collection, object gate)
        {
            Route(collection, gate, enable: true);
        }

        private static void DisableFor(IEnumerable collection)
        {
            Route(collection, null, enable: false);
        }

        private static void Route(IEnumerable collection, object gate, bool enable)
        {
            Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;

            // A request on the dispatcher thread queues behind pending ones, so they apply in order.
            if (dispatcher == null || (dispatcher.CheckAccess() && Pending.IsEmpty))
            {
                Apply(collection, gate, enable);
                return;
            }

            Pending.Enqueue(new PendingRegistration(collection, gate, enable));
            ScheduleDrain(dispatcher);
        }

        private static void ScheduleDrain(Dispatcher dispatcher)
        {
            // Only the caller that changes the flag from 0 to 1 queues a drain. Later callers rely
            // on that drain picking up their items.
            if (Interlocked.CompareExchange(ref _scheduled, 1, 0) != 0) return;

            // Background priority lets input and rendering run before the queued registrations are
            // applied.
            _ = dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Drain));
        }

        private static void Drain()
        {
            try
            {
                while (Pending.TryDequeue(out PendingRegistration item))
                {
                    try
                    {
                        // An item whose collection was garbage-collected while it waited is
                        // skipped.
                        if (!(item.Collection.Target is IEnumerable collection)) continue;

                        object gate = item.Gate?.Target;
                        // An enable request whose lock object was collected is skipped. A disable
                        // request never has a gate, so it always goes through.
                        if (item.Enable && gate == null) continue;

                        Apply(collection, gate, item.Enable);
                    }
                    catch (Exception)
                    {
                        // A single stale registration must not stop the rest from being applied.
                    }
                }
            }
            finally
            {
                // The flag is cleared before the queue is checked again. An item enqueued during
                // the loop's last moments saw the flag still at 1 and did not schedule, so without
                // this re-check it would wait for an unrelated later registration.
                Interlocked.Exchange(ref _scheduled, 0);

                if (!Pending.IsEmpty) ScheduleDrain(System.Windows.Application.Current.Dispatcher);
            }
        }

        private static void Apply(IEnumerable collection, object gate, bool enable)
        {
            if (enable) BindingOperations.EnableCollectionSynchronization(collection, gate);
            else BindingOperations.DisableCollectionSynchronization(collection);
        }

        /// <summary>
        /// Items hold weak references so that a queued request does not keep its collection or lock
        /// object alive.
        /// </summary>
        private sealed class PendingRegistration
        {
            public readonly WeakReference Collection;

            public readonly WeakReference Gate;

            public readonly bool Enable;

            public PendingRegistration(IEnumerable collection, object gate, bool enable)
            {
                Collection = new WeakReference(collection);
                Gate = gate == null ? null : new WeakReference(gate);
                Enable = enable;
            }
        }
    }
}
