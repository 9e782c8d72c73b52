/*
 * The description of one opcode from a packet table: its name (Label) and its field layout
 * (Format), which the packet viewer parses to highlight the fields of a packet.
 */
namespace VeldaLin.Network
{
    public class PacketInfo
    {
        public string Label { get; set; }

        public string Format { get; set; }
    }
}
