/*
 * Runs the login-server connects of all accounts one at a time, in the order they were asked for,
 * on one background thread, so many accounts starting together do not all dial the login server
 * at once. TryRun queues the work and returns at once; false means it was not queued (no account,
 * or the account is disposed). A failing work item is logged and the queue goes on.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using VeldaLin.Core.Threads;

namespace VeldaLin.Core.Coordinators
{
    public static class LoginServerConnectionQueue
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static readonly object StartLock = new object();
        private static Thread _worker;

        public static bool TryRun(IAccountContext context, Action work)
        {
            if (context == null || context.IsDisposed || work == null)
                return false;

            lock (StartLock)
            {
                if (_worker == null)
                {
                    _worker = new Thread(BackgroundWork.Guard(Run, "LoginServerConnectionQueue", (ex, name) => Logger.Error(name + ": " + ex)))
                    {
                        IsBackground = true,
                        Name = "LoginServerConnectionQueue"
                    };
                    _worker.Start();
                }
            }
            return Work.TryAdd(work);
        }

        private static void Run()
        {
            foreach (Action work in Work.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Logger.Error("Login server connect failed: " + ex);
                }
            }
        }
    }
}
