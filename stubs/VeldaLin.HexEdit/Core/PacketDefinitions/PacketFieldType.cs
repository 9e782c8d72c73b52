/*
 * Part of the packet-format logic that the packet debugger calls (SubDebugPackets.xaml.cs).
 * The kinds of field a packet format names; PacketDefinitionParser gives the letter of each.
 */
namespace VeldaLin.HexEdit.Core.PacketDefinitions
{
    public enum PacketFieldType
    {
        Byte,
        UInt16,
        Int32,
        Int64,
        Double,
        String,
        Bytes,
        Position,
        LookPosition
    }
}
