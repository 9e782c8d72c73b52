/*
 * The program's colour theme as its resources hold it. GetColor reads a palette colour (a Color or
 * a solid brush) from the application's resources by key, or gives the fallback when the key is
 * not there; IsDark tells whether the surface colour (L2ColorSurface, white without a palette) is
 * dark. Changed is for a theme switch, which swaps the palette: the program has no palettes to
 * switch between, so nothing raises it.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace VeldaLin.Services
{
    public static class ThemeManager
    {
#pragma warning disable CS0067 // raised by a theme switch, which the program does not have
        public static event EventHandler Changed;
#pragma warning restore CS0067

        public static bool IsDark
        {
            get
            {
                Color surface = GetColor("L2ColorSurface", Colors.White);
                return 0.299 * surface.R + 0.587 * surface.G + 0.114 * surface.B < 128;
            }
        }

        public static Color GetColor(string key, Color fallback)
        {
            object value = Application.Current?.TryFindResource(key);
            return value is Color color ? color : value is SolidColorBrush brush ? brush.Color : fallback;
        }
    }
}
