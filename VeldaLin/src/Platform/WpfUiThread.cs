/*
 * Runs work on the WPF UI thread through a dispatcher and a synchronization context. Invoke runs
 * inline when the caller is already on that thread and otherwise blocks on the dispatcher. Post
 * queues work without waiting, and Send waits for it to finish. When no context is supplied, a
 * DispatcherSynchronizationContext wraps the dispatcher, so all calls reach the same thread.
 */
using System;
using System.Threading;
using System.Windows.Threading;

using VeldaLin;

namespace VeldaLin.Platform
{
    public sealed class WpfUiThread : IUiThread
    {
        private readonly Dispatcher _dispatcher;

        private readonly SynchronizationContext _syncContext;

        public WpfUiThread(Dispatcher dispatcher, SynchronizationContext syncContext)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _syncContext = syncContext ?? new DispatcherSynchronizationContext(dispatcher);
        }

        public bool CheckAccess()
        {
            return _dispatcher.CheckAccess();
        }

        public void Invoke(Action action)
        {
            if (CheckAccess())
            {
                // Running inline avoids a round trip through the dispatcher queue when the caller
                // is already on the UI thread.
                action.Invoke();
                return;
            }

            _dispatcher.Invoke(action);
        }

        public void Post(Action action)
        {
            _syncContext.Post(_ => action.Invoke(), null);
        }

        public void Send(Action action)
        {
            _syncContext.Send(_ => action.Invoke(), null);
        }
    }
}
