/*
 * Holds the process-wide texture provider and a default provider that reads PNG files. The default
 * provider maps dotted texture names to paths under an Icons folder beside the application.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace VeldaLin.Lineage.Textures
{
    /// <summary>Shared provider configured by an application or embedding host.</summary>
    public static class L2TextureResources
    {
        /// <summary>
        /// The default exists before any host code runs, and a host can replace it through
        /// Provider.
        /// </summary>
        private static IL2TextureProvider provider =
            new PngDirectoryTextureProvider(
                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Icons"));

        public static IL2TextureProvider Provider
        {
            get { return provider; }
            // Null is rejected, so Provider is never null for callers such as the controls and
            // converters.
            set { provider = value ?? throw new ArgumentNullException(nameof(value)); }
        }
    }

    /// <summary>Loads decoded textures from .png files below a configured directory.</summary>
    public sealed class PngDirectoryTextureProvider : IL2TextureProvider
    {
        private readonly string root;

        public PngDirectoryTextureProvider(string directory)
        {
            // Any trailing separators are trimmed and exactly one is appended, so root always ends
            // with one separator for the prefix check in Load.
            root = Path.GetFullPath(directory ?? throw new ArgumentNullException(nameof(directory))).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public BitmapSource Load(string textureName)
        {
            if (string.IsNullOrWhiteSpace(textureName)) return null;
            // Dots become directory separators, so "L2UI_CT1.Tab_DF_Tab_Selected" resolves to
            // root/L2UI_CT1/Tab_DF_Tab_Selected.png. GetFullPath collapses relative segments
            // before the check below.
            string path = Path.GetFullPath(Path.Combine(root, textureName.Replace('.', Path.DirectorySeparatorChar) + ".png"));
            // A path that resolves outside root, compared case-insensitively, or a missing file
            // returns null instead of throwing.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
            using (var stream = File.OpenRead(path))
            {
                // OnLoad reads the whole image before the using block closes the stream.
                var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                return BitmapHelper.ToDecodedBitmapSource(frame);
            }
        }
    }
}
