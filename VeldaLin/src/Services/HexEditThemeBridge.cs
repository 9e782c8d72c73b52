/*
 * Keeps the hex editor's colours in step with the application theme. Initialize applies the
 * current palette once and subscribes to ThemeManager.Changed, so every later theme switch runs
 * Sync again. Sync builds a complete HexEditorTheme from palette keys, each with a fixed fallback
 * colour for when the key is unbound, and hands it to HexEditThemeManager.Apply. Every brush is
 * frozen and newly created on each Sync.
 */
using System.Windows;
using System.Windows.Media;
using VeldaLin.HexEdit.Core;

namespace VeldaLin.Services
{
    public static class HexEditThemeBridge
    {
        /// <summary>
        /// Set before the first Sync, so a second Initialize call returns without subscribing
        /// again.
        /// </summary>
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized)
                return;

            // The first Sync runs before subscribing, and the handler is never removed, so the
            // editor follows every theme change for the rest of the process.
            _initialized = true;
            Sync();
            ThemeManager.Changed += (sender, e) => Sync();
        }

        public static void Sync()
        {
            // isDark picks the highlight colour and the packet colour tables, which come in
            // separate light and dark sets.
            bool isDark = ThemeManager.IsDark;

            // The accent is read once per Sync and reused for several roles, so they all match
            // within one theme.
            Color accent = ThemeManager.GetColor("L2ColorAccent", Colors.CornflowerBlue);
            // The second selection colour is the accent at 0.55 opacity, frozen like the other
            // brushes.
            SolidColorBrush SoftBrush()
            {
                SolidColorBrush brush = new SolidColorBrush(accent);
                brush.Opacity = 0.55;
                // Freezing makes the brush immutable, so WPF can share it across threads without
                // tracking changes.
                brush.Freeze();
                return brush;
            }

            // A new theme object is built on every call, so Apply always receives a full set of
            // brushes and nothing is left over from the previous theme.
            HexEditThemeManager.Apply(new HexEditorTheme
            {
                IsDark = isDark,

                Background = Brush("L2ColorSurface", Colors.White),
                Foreground = Brush("L2ColorText", Colors.Black),
                ForegroundSecond = Freeze(accent),
                ForegroundContrast = Freeze(Colors.White),
                SelectionFirst = Freeze(accent),
                SelectionSecond = SoftBrush(),
                MouseOver = Brush("L2ColorHoverBorder", Colors.LightSkyBlue),
                HighLight = Freeze(isDark ? Color.FromRgb(0x8A, 0x6A, 0x20) : Colors.Gold),
                AutoHighLiteSelection = Brush("L2ColorAccentSoft", Colors.LightBlue),
                ByteDeleted = Brush("L2ColorDanger", Colors.Red),
                OffSetHeaderForeground = Brush("L2ColorMuted", Colors.Gray),
                OffSetHeaderHighlightForeground = Brush("L2ColorText", Colors.Black),
                BarChart = Brush("L2ColorMuted", Colors.DarkGray),
                Caret = Brush("L2ColorText", Colors.Black),
                Border = Brush("L2ColorBorder", Color.FromRgb(0x44, 0x3E, 0x3E)),
                StatusBarBackground = Brush("L2ColorSurfaceAlt", Colors.WhiteSmoke),
                StatusBarForeground = Brush("L2ColorText", Colors.Black),
                ScrollAffordance = Brush("L2ColorSurfaceAlt", Color.FromRgb(0xF4, 0xF4, 0xF5)),
                WindowBackground = Brush("L2ColorWindow", Colors.White),

                TblDefault = Brush("L2ColorText", Colors.Black),
                TblDte = Brush("L2ColorDanger", Colors.Red),
                TblMte = Brush("L2ColorMuted", Colors.DarkSlateGray),
                TblEndBlock = Freeze(accent),
                TblEndLine = Freeze(accent),

                PacketFieldTypeColors = HexEditorTheme.GetPacketFieldTypeColors(isDark),
                PacketPillColors = HexEditorTheme.GetPacketPillColors(isDark)
            });
        }

        /// <summary>
        /// A fresh frozen brush for the key's current palette colour (or the fallback when the
        /// key is unbound). Every call mints a new brush instance.
        /// </summary>
        private static SolidColorBrush Brush(string paletteKey, Color fallback)
            => Freeze(ThemeManager.GetColor(paletteKey, fallback));

        /// <summary>
        /// Used for colours that come from code rather than palette keys, such as the accent and
        /// the fixed highlight colours.
        /// </summary>
        private static SolidColorBrush Freeze(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
