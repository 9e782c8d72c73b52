/*
 * Wraps the body of a dedicated thread so that an exception escaping it is handed to a callback
 * with the thread's name instead of ending the process.
 */
using System;
using System.Threading;

namespace VeldaLin.Core.Threads
{
    public static class BackgroundWork
    {
        public static ThreadStart Guard(Action run, string name, Action<Exception, string> onError)
        {
            return () =>
            {
                try
                {
                    run();
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex, name);
                }
            };
        }
    }
}
