/*
 * The thread that owns an account's user interface. Invoke and Send run the work and wait for it
 * (Invoke inline when already on that thread), Post queues it without waiting. WpfUiThread is the
 * WPF program's implementation; an account with no UI has none.
 */
using System;

namespace VeldaLin
{
    public interface IUiThread
    {
        bool CheckAccess();
        void Invoke(Action action);
        void Post(Action action);
        void Send(Action action);
    }
}
