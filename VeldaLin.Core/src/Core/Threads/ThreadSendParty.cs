/*
 * Invites one character to the account's party until it joins. While running, a background thread
 * sends a party invite for the name through the account's sender every InviteIntervalMs while the
 * account is in game, and ends by itself once the name is in the party or the account is disposed.
 * StopThread ends it and waits for it; StartThread after a stop starts a new thread.
 */
using System;
using System.Threading;

namespace VeldaLin.Core.Threads
{
    public sealed class ThreadSendParty
    {
        private readonly IAccountContext _context;
        private readonly string _name;
        private readonly object _sync = new object();
        private Thread _thread;
        private ManualResetEventSlim _stop;

        public ThreadSendParty(IAccountContext context, string name)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _name = name;
        }

        private const int InviteIntervalMs = 5000;

        public bool IsThreadRunning()
        {
            lock (_sync)
                return _thread != null && _thread.IsAlive;
        }

        public void StartThread()
        {
            lock (_sync)
            {
                if (_thread != null && _thread.IsAlive)
                    return;
                var stop = new ManualResetEventSlim();
                _stop = stop;
                _thread = new Thread(BackgroundWork.Guard(() => Run(stop), "SendParty " + _name, (ex, name) => Logger.Error(name + ": " + ex)))
                {
                    IsBackground = true,
                    Name = "SendParty " + _name
                };
                _thread.Start();
            }
        }

        public void StopThread()
        {
            Thread thread;
            lock (_sync)
            {
                thread = _thread;
                _stop?.Set();
            }
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        private void Run(ManualResetEventSlim stop)
        {
            do
            {
                if (_context.IsDisposed || _context.HasPartyMember(_name))
                    return;
                if (_context.isInGame)
                    _context.Send?.RequestJoinParty(_name);
            }
            while (!stop.Wait(InviteIntervalMs));
        }
    }
}
