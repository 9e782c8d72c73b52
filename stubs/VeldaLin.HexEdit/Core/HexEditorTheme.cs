/*
 * The hex editor's theme: the project's own logic, which the packet debugger and HexEditThemeBridge
 * call; the stand-in's view (HexEditor.cs) draws with it.
 * One full set of hex editor colours. The application builds one per theme change (see
 * HexEditThemeManager.Apply); a new instance holds light defaults for the brushes the stand-in
 * view draws with. The view draws offsets, hex bytes, text, selection, caret, border and packet
 * field blocks; the remaining brushes (mouse-over, deleted bytes, bar chart, status bar, scroll,
 * window and the character-table colours) are part of a theme but not drawn by the stand-in.
 */
using System.Linq;
using System.Windows.Media;

namespace VeldaLin.HexEdit.Core
{
    public class HexEditorTheme
    {
        public bool IsDark { get; set; }

        public Brush Background { get; set; } = Brushes.White;
        public Brush Foreground { get; set; } = Brushes.Black;
        /// <summary>The text column beside the hex bytes.</summary>
        public Brush ForegroundSecond { get; set; } = Brushes.CornflowerBlue;
        /// <summary>Text drawn on the selection.</summary>
        public Brush ForegroundContrast { get; set; } = Brushes.White;
        public Brush SelectionFirst { get; set; } = Brushes.CornflowerBlue;
        /// <summary>The selection in the text column.</summary>
        public Brush SelectionSecond { get; set; } = Brushes.LightSteelBlue;
        public Brush MouseOver { get; set; }
        /// <summary>The bytes of the active packet field.</summary>
        public Brush HighLight { get; set; } = Brushes.Gold;
        public Brush AutoHighLiteSelection { get; set; }
        public Brush ByteDeleted { get; set; }
        public Brush OffSetHeaderForeground { get; set; } = Brushes.Gray;
        /// <summary>The offset of the line that holds the selection start.</summary>
        public Brush OffSetHeaderHighlightForeground { get; set; } = Brushes.Black;
        public Brush BarChart { get; set; }
        /// <summary>A byte whose first hex digit has been typed.</summary>
        public Brush Caret { get; set; } = Brushes.Black;
        public Brush Border { get; set; } = Brushes.DarkGray;
        public Brush StatusBarBackground { get; set; }
        public Brush StatusBarForeground { get; set; }
        public Brush ScrollAffordance { get; set; }
        public Brush WindowBackground { get; set; }

        public Brush TblDefault { get; set; }
        public Brush TblDte { get; set; }
        public Brush TblMte { get; set; }
        public Brush TblEndBlock { get; set; }
        public Brush TblEndLine { get; set; }

        /// <summary>Block colour per PacketFieldType, indexed by the type's value.</summary>
        public Brush[] PacketFieldTypeColors { get; set; } = GetPacketFieldTypeColors(false);

        /// <summary>Colours the packet debugger cycles through for its field pills.</summary>
        public Brush[] PacketPillColors { get; set; } = GetPacketPillColors(false);

        /// <summary>
        /// Byte, UInt16, Int32, Int64, Double, String, Bytes, Position, LookPosition: pale colours
        /// behind dark text, or deep ones behind light text.
        /// </summary>
        public static Brush[] GetPacketFieldTypeColors(bool isDark)
            => isDark
                ? Frozen(0x5A4A1E, 0x1E4A5A, 0x2A3F6E, 0x4A2A6E, 0x6E2A4A, 0x1E5A32, 0x5A3A1E, 0x6E2A2A, 0x2A6E5E)
                : Frozen(0xFFF1B8, 0xCDEFFA, 0xD6E4FF, 0xE8D9FF, 0xFFD6E8, 0xD2F5D8, 0xFFE2C6, 0xFFD1D1, 0xC9F2EA);

        public static Brush[] GetPacketPillColors(bool isDark)
            => isDark
                ? Frozen(0x2A3F6E, 0x1E5A32, 0x6E2A4A, 0x5A4A1E, 0x4A2A6E, 0x1E4A5A, 0x6E2A2A, 0x2A6E5E)
                : Frozen(0xD6E4FF, 0xD2F5D8, 0xFFD6E8, 0xFFF1B8, 0xE8D9FF, 0xCDEFFA, 0xFFD1D1, 0xC9F2EA);

        private static Brush[] Frozen(params int[] rgb)
            => rgb.Select(c =>
            {
                var brush = new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c));
                brush.Freeze();
                return (Brush)brush;
            }).ToArray();
    }
}
