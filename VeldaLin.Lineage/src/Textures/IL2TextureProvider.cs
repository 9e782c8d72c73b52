/*
 * Declares a by-name bitmap lookup; the frame treats a null result as a missing texture.
 */
using System.Windows.Media.Imaging;

namespace VeldaLin.Lineage.Textures
{
    public interface IL2TextureProvider
    {
        BitmapSource Load(string textureName);
    }
}
