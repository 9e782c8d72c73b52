/*
 * Part of the packet-format logic that the packet debugger calls (SubDebugPackets.xaml.cs).
 * Where PacketWalker found one field in a packet: offset and length in bytes from the start of the
 * packet's data. A field cut off by the end of the data keeps only the bytes that are there.
 */
namespace VeldaLin.HexEdit.Core.PacketDefinitions
{
    public sealed record PacketFieldHighlight(string Name, PacketFieldType Type, long Offset, long Length);
}
