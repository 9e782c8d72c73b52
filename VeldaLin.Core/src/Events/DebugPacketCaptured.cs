/*
 * Published on an account's bus for every packet it sends or receives (deciphered), for the packet
 * viewer. Publishers build it only when someone subscribes.
 */
using VeldaLin.Network;
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class DebugPacketCaptured : IAppEvent
    {
        public DebugPacketCaptured(Packet packet)
        {
            Packet = packet;
        }

        public Packet Packet { get; }
    }
}
