/*
 * The account's outgoing frames in order: SendPkt adds them, the sender thread takes them. Take
 * waits until a frame is there or the stop token is cancelled.
 */
using System.Collections.Generic;
using System.Threading;

namespace VeldaLin.Network
{
    public class SendQueue
    {
        private readonly Queue<Packet> _packets = new Queue<Packet>();
        private readonly SemaphoreSlim _available = new SemaphoreSlim(0);

        public void AddSafe(Packet packet)
        {
            lock (_packets)
                _packets.Enqueue(packet);
            _available.Release();
        }

        public void ClearSafe()
        {
            lock (_packets)
                _packets.Clear();
        }

        /// <summary>The next frame; null when stop was cancelled first.</summary>
        public Packet Take(CancellationToken stop)
        {
            while (true)
            {
                try
                {
                    _available.Wait(stop);
                }
                catch (System.OperationCanceledException)
                {
                    return null;
                }
                lock (_packets)
                {
                    // A cleared frame leaves its count behind; it is skipped here.
                    if (_packets.Count > 0)
                        return _packets.Dequeue();
                }
            }
        }
    }
}
