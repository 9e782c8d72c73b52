/*
 * One line of the packet debugger's list: the captured packet, whether this account sent it, and
 * the label the list shows.
 */
using VeldaLin.Network;

namespace VeldaLin.Views.Debug
{
    public class PacketLogEntry
    {
        public PacketLogEntry(Packet packet, bool isSent, string label)
        {
            Packet = packet;
            IsSent = isSent;
            Label = label;
        }

        public Packet Packet { get; }
        public bool IsSent { get; }
        public string Label { get; }
    }
}
