/*
 * Declares a lookup that turns an icon name into an image.
 */
using System.Windows.Media;

namespace VeldaLin.Lineage.Textures
{
    public interface IL2IconProvider
    {
        ImageSource LoadIcon(string iconName);
    }
}
