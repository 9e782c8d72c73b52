/*
 * Builds an item icon as a grid with an image bound to the data context's IconName and, over it, a
 * bottom-right badge bound to EnchantLvl. The badge text reads "+N" and the badge is collapsed
 * unless the level is above zero. Both enchant converters parse the level through ToLevel, so the
 * text and the visibility always agree.
 */
using VeldaLin.Lineage.Converters;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace VeldaLin.Lineage.Controls
{
    public class ItemIcon : Grid
    {
        /// <summary>
        /// The converters are stateless, so one static instance of each serves every ItemIcon.
        /// </summary>
        private static readonly TextureNameConverter IconConverter = new TextureNameConverter();
        private static readonly EnchantTextConverter TextConverter = new EnchantTextConverter();
        private static readonly EnchantVisibilityConverter VisibilityConverter = new EnchantVisibilityConverter();
        /// <summary>
        /// A frozen brush cannot be modified, so every icon can share it.
        /// </summary>
        private static readonly Brush BadgeBrush = CreateFrozenBrush(Color.FromArgb(0xB0, 0x11, 0x11, 0x11));

        /// <summary>
        /// The default of 7 is used until a style or caller sets a size for the badge text.
        /// </summary>
        public static readonly DependencyProperty EnchantFontSizeProperty =
            DependencyProperty.Register(nameof(EnchantFontSize), typeof(double), typeof(ItemIcon), new PropertyMetadata(7.0));

        public double EnchantFontSize
        {
            get { return (double)GetValue(EnchantFontSizeProperty); }
            set { SetValue(EnchantFontSizeProperty, value); }
        }

        public ItemIcon()
        {
            var image = new Image
            {
                Stretch = Stretch.Uniform,
            };
            // The binding has no source, so it resolves IconName against the inherited
            // DataContext, and a null from the converter leaves the image empty.
            image.SetBinding(Image.SourceProperty, new Binding("IconName") { Converter = IconConverter });

            var text = new TextBlock
            {
                FontFamily = new FontFamily("Tahoma"),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                IsHitTestVisible = false,
            };
            text.SetBinding(TextBlock.TextProperty, new Binding("EnchantLvl") { Converter = TextConverter });
            // The source is this control, so the badge font follows EnchantFontSize instead of the
            // data item.
            text.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(EnchantFontSize)) { Source = this });

            var badge = new Border
            {
                Background = BadgeBrush,
                CornerRadius = new CornerRadius(1),
                Padding = new Thickness(1, 0, 1, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                Child = text,
            };
            // For example, EnchantLvl 0, null or an unparsable value collapses the badge, and 3
            // shows it with "+3".
            badge.SetBinding(UIElement.VisibilityProperty, new Binding("EnchantLvl") { Converter = VisibilityConverter });

            Children.Add(image);
            // Children added later draw on top, so the badge is added after the image to overlay
            // it.
            Children.Add(badge);
        }

        private static Brush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static int ToLevel(object value)
        {
            // Null and any value Convert.ToInt32 rejects, such as "abc" or an out-of-range number,
            // become 0, so bad data only hides the badge instead of failing the binding.
            try { return value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        private sealed class EnchantTextConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                int level = ItemIcon.ToLevel(value);
                // An example: 12 gives "+12", while 0 or a negative level gives an empty string.
                return level > 0 ? "+" + level.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        private sealed class EnchantVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return ItemIcon.ToLevel(value) > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
