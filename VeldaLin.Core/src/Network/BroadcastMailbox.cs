using System.Collections.Generic;
using System.Threading;

namespace VeldaLin.Network
{
    /// <summary>
    /// Per-account bounded inbox for broadcast datagrams, fed by the shared BroadcastHub listener
    /// thread and drained by that account's own consumer. Oldest packet drops when full.
    /// </summary>
    public sealed class BroadcastMailbox : System.IDisposable
    {
        private readonly object gate = new object();
        private readonly Queue<byte[]> queue = new Queue<byte[]>();
        private readonly int capacity;
        private readonly ManualResetEvent availableEvent = new ManualResetEvent(false);
        private bool disposed = false;
        private System.Action wakeHandler;

        internal BroadcastMailbox(int capacity)
        {
            this.capacity = capacity;
        }

        /// <summary>Signalled whenever at least one packet is queued and not yet dequeued. Safe for a consumer to <see cref="System.Threading.WaitHandle.WaitOne(int)"/> on this directly.</summary>
        public WaitHandle Available => availableEvent;

        /// <summary>Installs a callback the producer fires (on its own thread, after releasing the mailbox lock) only when a packet arrives while the queue was previously empty. Single-consumer only: one handler per mailbox.</summary>
        public void SetWakeHandler(System.Action handler)
        {
            Volatile.Write(ref wakeHandler, handler);
        }

        /// <summary>Producer side: called by the shared BroadcastHub.</summary>
        internal void Enqueue(byte[] packet)
        {
            bool wasEmpty;
            lock (gate)
            {
                if (disposed)
                    return;

                if (queue.Count >= capacity)
                    queue.Dequeue();

                wasEmpty = queue.Count == 0;
                queue.Enqueue(packet);
                availableEvent.Set();
            }

            if (wasEmpty)
            {
                System.Action handler = Volatile.Read(ref wakeHandler);
                handler?.Invoke();
            }
        }

        /// <summary>Drains one packet if any is queued; returns false without blocking when empty (wait on <see cref="Available"/> to block instead).</summary>
        public bool TryDequeue(out byte[] packet)
        {
            lock (gate)
            {
                if (queue.Count == 0)
                {
                    packet = null;
                    if (!disposed)
                        availableEvent.Reset();
                    return false;
                }

                packet = queue.Dequeue();
                return true;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                    return;

                disposed = true;
                queue.Clear();
                availableEvent.Set();
            }
        }
    }
}
