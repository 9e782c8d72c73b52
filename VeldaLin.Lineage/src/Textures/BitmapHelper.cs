using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VeldaLin.Lineage.Textures
{
    /// <summary>
    /// Prepares game textures for drawing: decoded copies of loaded files and images scaled to a
    /// target size with nearest-neighbour sampling.
    /// </summary>
    public static class BitmapHelper
    {
        /// <summary>
        /// True leaves scaled images to the render pipeline; false renders them once into bitmaps
        /// in software. Images made before a change keep the old kind.
        /// </summary>
        public static bool UseHardwareAcceleration { get; set; } = true;

        /// <summary>
        /// Copies all pixels out of the decoder into a frozen Pbgra32 bitmap at 96 DPI, so one
        /// texture pixel is one device-independent pixel whatever DPI the file states.
        /// </summary>
        public static BitmapSource ToDecodedBitmapSource(BitmapSource source)
        {
            if (source == null) return null;
            var converted = source.Format == PixelFormats.Pbgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            var stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            var decoded = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
            decoded.Freeze();
            return decoded;
        }

        /// <summary>
        /// The whole texture stretched to width by height with nearest-neighbour sampling, so the
        /// pixels stay sharp. An empty size gives the source as it is.
        /// </summary>
        public static ImageSource CreateGameTextureImage(BitmapSource source, double width, double height)
        {
            if (source == null || width <= 0 || height <= 0) return source;
            var drawing = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.NearestNeighbor);
            drawing.Children.Add(new ImageDrawing(source, new Rect(0, 0, width, height)));
            drawing.Freeze();
            if (UseHardwareAcceleration)
            {
                var image = new DrawingImage(drawing);
                image.Freeze();
                return image;
            }

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawDrawing(drawing);
            }

            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
