/*
 * Part of the packet-format logic that the packet debugger calls (SubDebugPackets.xaml.cs).
 * A packet's opcode, name and fields in wire order, as PacketWalker walks them.
 */
using System.Collections.Generic;

namespace VeldaLin.HexEdit.Core.PacketDefinitions
{
    public class PacketDefinition
    {
        public byte Opcode { get; set; }

        public string Name { get; set; }

        public ICollection<PacketField> Fields { get; } = new List<PacketField>();
    }
}
