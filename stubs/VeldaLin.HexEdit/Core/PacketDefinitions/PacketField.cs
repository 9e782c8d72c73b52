/*
 * Part of the packet-format logic that the packet debugger calls (SubDebugPackets.xaml.cs).
 * One field of a packet format as PacketDefinitionParser reads it: its name (empty when the format
 * gives none) and its type.
 */
namespace VeldaLin.HexEdit.Core.PacketDefinitions
{
    public sealed record PacketField(string Name, PacketFieldType Type);
}
