/*
 * Part of the packet-format logic that the packet debugger calls (SubDebugPackets.xaml.cs).
 * Reads the value of one walked field as text: numbers in invariant culture, text without its
 * 0 char, bytes as upper-case hex pairs ("0A FF"), a position as "X: .. Y: .. Z: .." on three
 * lines. A field that does not lie inside the data, or a fixed-size field cut short by the end of
 * the packet, reads as null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VeldaLin.HexEdit.Core.PacketDefinitions
{
    public static class PacketFieldValue
    {
        public static string Read(byte[] data, PacketFieldHighlight field)
        {
            if (data == null || field.Offset < 0 || field.Length < 0 || field.Offset + field.Length > data.Length) return null;
            int at = (int)field.Offset;
            int length = (int)field.Length;
            int size = PacketWalker.SizeOf(field.Type);
            if (size > 0 && length != size) return null;

            CultureInfo invariant = CultureInfo.InvariantCulture;
            switch (field.Type)
            {
                case PacketFieldType.Byte: return data[at].ToString(invariant);
                case PacketFieldType.UInt16: return BitConverter.ToUInt16(data, at).ToString(invariant);
                case PacketFieldType.Int32: return BitConverter.ToInt32(data, at).ToString(invariant);
                case PacketFieldType.Int64: return BitConverter.ToInt64(data, at).ToString(invariant);
                case PacketFieldType.Double: return BitConverter.ToDouble(data, at).ToString("R", invariant);
                case PacketFieldType.String: return Encoding.Unicode.GetString(data, at, length & ~1).TrimEnd('\0');
                case PacketFieldType.Position:
                case PacketFieldType.LookPosition:
                    return string.Format(invariant, "X: {0}{3}Y: {1}{3}Z: {2}", BitConverter.ToInt32(data, at),
                        BitConverter.ToInt32(data, at + 4), BitConverter.ToInt32(data, at + 8), Environment.NewLine);
                default: return string.Join(" ", data.Skip(at).Take(length).Select(b => b.ToString("X2", invariant)));
            }
        }
    }
}
