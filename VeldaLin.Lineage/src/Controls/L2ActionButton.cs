/*
 * Turns an IconTexture name into the read-only IconSource bitmap and shows a grayscale copy while
 * the button is disabled. The icon is recomputed whenever either the texture name or IsEnabled
 * changes. Gray copies are cached per source bitmap, so toggling the enabled state reuses the
 * first conversion.
 */
using VeldaLin.Lineage.Textures;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VeldaLin.Lineage.Controls
{
    public sealed class L2ActionButton : Button
    {
        /// <summary>
        /// The cache is keyed by bitmap instance and holds no strong reference to the key, so an
        /// entry goes away once its source bitmap is collected. A hit occurs only when the provider
        /// returns the same instance again.
        /// </summary>
        private static readonly ConditionalWeakTable<BitmapSource, BitmapSource> DisabledIcons =
            new ConditionalWeakTable<BitmapSource, BitmapSource>();

        public static readonly DependencyProperty IconTextureProperty = DependencyProperty.Register(
            nameof(IconTexture), typeof(string), typeof(L2ActionButton),
            new PropertyMetadata(null, (sender, args) => ((L2ActionButton)sender).UpdateIcon()));

        private static readonly DependencyPropertyKey IconSourcePropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(IconSource), typeof(BitmapSource), typeof(L2ActionButton), new PropertyMetadata(null));

        public static readonly DependencyProperty IconSourceProperty = IconSourcePropertyKey.DependencyProperty;

        public string IconTexture
        {
            get { return (string)GetValue(IconTextureProperty); }
            set { SetValue(IconTextureProperty, value); }
        }

        public BitmapSource IconSource { get { return (BitmapSource)GetValue(IconSourceProperty); } }

        public L2ActionButton()
        {
            // A resource reference rather than a direct style means the style is found by key when
            // the button joins a tree that defines it.
            SetResourceReference(StyleProperty, "L2FrameActionButtonStyle");
            IsEnabledChanged += (_, __) => UpdateIcon();
        }

        private void UpdateIcon()
        {
            var icon = string.IsNullOrEmpty(IconTexture) ? null : L2TextureResources.Provider.Load(IconTexture);
            // The gray copy is used only for a loaded icon on a disabled button, and GetValue
            // calls MakeGrayscale just once per source bitmap.
            SetValue(IconSourcePropertyKey, icon == null || IsEnabled ? icon : DisabledIcons.GetValue(icon, MakeGrayscale));
        }

        private static BitmapSource MakeGrayscale(BitmapSource source)
        {
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            for (var offset = 0; offset < pixels.Length; offset += 4)
            {
                // Bytes are in BGRA order, so the weights are 0.114 for blue, 0.587 for green and
                // 0.299 for red. Pure red (B 0, G 0, R 255) gives 255 * 299 / 1000 = 76. The alpha
                // byte is untouched, and the weights sum to 1000, so the result never exceeds 255.
                var luma = (byte)((pixels[offset] * 114 + pixels[offset + 1] * 587 + pixels[offset + 2] * 299) / 1000);
                pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = luma;
            }

            var gray = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, converted.DpiX, converted.DpiY,
                PixelFormats.Bgra32, null, pixels, stride);
            gray.Freeze();
            return gray;
        }
    }
}
