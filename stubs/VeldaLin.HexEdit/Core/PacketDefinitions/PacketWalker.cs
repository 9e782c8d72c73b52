/*
 * Part of the packet-format logic that the packet debugger calls (SubDebugPackets.xaml.cs).
 * Lays a packet definition over a packet's bytes: from a start offset (after the opcode) each field
 * takes its size in turn and becomes a highlight at its offset in the data. A text field runs to
 * and including its 0 char; a B field is walked as two highlights, its u16 length and then the
 * bytes it counts. When the data ends inside a field, that field keeps the bytes that are there
 * and the walk stops; fields after the end of the data get no highlight.
 */
using System;
using System.Collections.Generic;

namespace VeldaLin.HexEdit.Core.PacketDefinitions
{
    public static class PacketWalker
    {
        public static List<PacketFieldHighlight> Walk(PacketDefinition definition, byte[] data, int offset)
        {
            var highlights = new List<PacketFieldHighlight>();
            int position = offset;
            foreach (PacketField field in definition.Fields)
            {
                if (position >= data.Length) break;

                PacketFieldType type = field.Type;
                int length;
                if (type == PacketFieldType.Bytes)
                {
                    int prefix = Math.Min(2, data.Length - position);
                    highlights.Add(new PacketFieldHighlight((field.Name + " length").Trim(), PacketFieldType.UInt16, position, prefix));
                    if (prefix < 2) break;
                    length = data[position] | (data[position + 1] << 8);
                    position += 2;
                }
                else if (type == PacketFieldType.String)
                {
                    int end = position;
                    while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0)) end += 2;
                    length = end + 2 - position;
                }
                else
                {
                    length = SizeOf(type);
                }

                // A field cut by the end moves the position past it, which ends the walk.
                highlights.Add(new PacketFieldHighlight(field.Name, type, position, Math.Min(length, data.Length - position)));
                position += length;
            }
            return highlights;
        }

        /// <summary>Size in bytes of a fixed-size field; 0 for text and bytes, whose size is in the data.</summary>
        internal static int SizeOf(PacketFieldType type)
        {
            switch (type)
            {
                case PacketFieldType.Byte: return 1;
                case PacketFieldType.UInt16: return 2;
                case PacketFieldType.Int32: return 4;
                case PacketFieldType.Int64:
                case PacketFieldType.Double: return 8;
                case PacketFieldType.Position:
                case PacketFieldType.LookPosition: return 12;
                default: return 0;
            }
        }
    }
}
