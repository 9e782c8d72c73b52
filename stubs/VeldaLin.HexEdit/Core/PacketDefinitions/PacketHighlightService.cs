/*
 * Part of the packet-format logic that the packet debugger calls (SubDebugPackets.xaml.cs).
 * Turns walked packet fields into the hex editor's background blocks, each in the current theme's
 * colour for its field type. Fields with no bytes get no block.
 */
using System.Collections.Generic;
using System.Linq;

namespace VeldaLin.HexEdit.Core.PacketDefinitions
{
    public static class PacketHighlightService
    {
        /// <summary>baseOffset moves every block, for data shown at an offset in the stream.</summary>
        public static IEnumerable<CustomBackgroundBlock> BuildBlocks(List<PacketFieldHighlight> highlights, long baseOffset)
        {
            var colors = HexEditThemeManager.Current.PacketFieldTypeColors;
            return highlights
                .Where(h => h.Length > 0)
                .Select(h => new CustomBackgroundBlock(baseOffset + h.Offset, h.Length, colors[(int)h.Type % colors.Length],
                    string.IsNullOrEmpty(h.Name) ? h.Type.ToString() : h.Name))
                .ToList();
        }
    }
}
