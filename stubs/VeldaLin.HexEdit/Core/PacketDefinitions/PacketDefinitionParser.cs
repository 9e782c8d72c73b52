/*
 * Part of the packet-format logic that the packet debugger calls (SubDebugPackets.xaml.cs).
 * Reads the Format of a packet table entry (PacketInfo.Format) into its fields. A format is a row
 * of type letters, each optionally followed by the field's name in parentheses, for example
 * "C(Count)S(Ip)D(Port)". The letters are the field encodings of the network's PacketWriter and
 * PacketReader, plus three the game's packets carry:
 *   C u8, H u16, D i32, Q i64, F double, S UTF-16LE text ended by a 0 char,
 *   B u16 length then that many bytes, P an X/Y/Z position (3 x i32), L the X/Y/Z position looked
 *   or moved to (3 x i32).
 * Letters may be upper or lower case and spaces are skipped. An unknown letter ends the format:
 * its size is unknown, so no later field could be placed.
 */
using System.Collections.Generic;

namespace VeldaLin.HexEdit.Core.PacketDefinitions
{
    public static class PacketDefinitionParser
    {
        public static List<PacketField> ParseFormat(string format)
        {
            var fields = new List<PacketField>();
            int i = 0;
            while (i < (format?.Length ?? 0))
            {
                char letter = char.ToUpperInvariant(format[i++]);
                if (letter == ' ') continue;

                PacketFieldType type;
                switch (letter)
                {
                    case 'C': type = PacketFieldType.Byte; break;
                    case 'H': type = PacketFieldType.UInt16; break;
                    case 'D': type = PacketFieldType.Int32; break;
                    case 'Q': type = PacketFieldType.Int64; break;
                    case 'F': type = PacketFieldType.Double; break;
                    case 'S': type = PacketFieldType.String; break;
                    case 'B': type = PacketFieldType.Bytes; break;
                    case 'P': type = PacketFieldType.Position; break;
                    case 'L': type = PacketFieldType.LookPosition; break;
                    default: return fields;
                }

                // The name runs to the closing parenthesis, or to the end when there is none.
                string name = string.Empty;
                if (i < format.Length && format[i] == '(')
                {
                    int close = format.IndexOf(')', i);
                    if (close < 0) close = format.Length;
                    name = format.Substring(i + 1, close - i - 1).Trim();
                    i = close + 1;
                }
                fields.Add(new PacketField(name, type));
            }
            return fields;
        }
    }
}
