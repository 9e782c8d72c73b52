/*
 * Converts a texture name to an image for bindings. It prefers the provider's icon loader when the
 * provider implements IL2IconProvider.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VeldaLin.Lineage.Converters
{
    /// <summary>Resolves logical L2 texture names to images from the configured provider.</summary>
    public sealed class TextureNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string values and empty names give null, so the target shows nothing.
            if (!(value is string name) || string.IsNullOrEmpty(name))
            {
                return null;
            }

            // The provider is read on every call, so replacing L2TextureResources.Provider affects
            // all later conversions.
            return Textures.L2TextureResources.Provider is Textures.IL2IconProvider icons
                ? icons.LoadIcon(name)
                : Textures.L2TextureResources.Provider.Load(name);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
