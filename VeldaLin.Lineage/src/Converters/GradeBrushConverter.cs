/*
 * Maps an item grade letter to a fixed, frozen colour brush for use in bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace VeldaLin.Lineage.Converters
{
    public class GradeBrushConverter : IValueConverter
    {
        /// <summary>
        /// Brushes are created and frozen once and then shared by every conversion and every
        /// thread.
        /// </summary>
        private static readonly System.Windows.Media.Brush D = Make(0x5C, 0x9C, 0xE6);
        private static readonly System.Windows.Media.Brush C = Make(0x5C, 0xE6, 0x7E);
        private static readonly System.Windows.Media.Brush B = Make(0xE6, 0x6A, 0x5C);
        private static readonly System.Windows.Media.Brush A = Make(0xC7, 0x7D, 0xFF);
        private static readonly System.Windows.Media.Brush S = Make(0xFF, 0xAE, 0x42);
        private static readonly System.Windows.Media.Brush Other = Make(0x8F, 0x8A, 0x78);

        private static System.Windows.Media.Brush Make(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching is exact and case-sensitive on the value's ToString. Null, "d" or any other
            // text falls to the default muted brush.
            switch (value?.ToString())
            {
                case "D":
                    return D;
                case "C":
                    return C;
                case "B":
                    return B;
                case "A":
                    return A;
                case "S":
                    return S;
                default:
                    return Other;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
