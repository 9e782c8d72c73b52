/*
 * Draws a provider texture scaled to the element's render size, optionally cropped to SourceRect.
 * The bitmap is loaded lazily during rendering and kept until Texture or SourceRect changes. The
 * prepared drawing is also rebuilt when the render size changes. Nearest-neighbour scaling and
 * pixel snapping keep texels sharp.
 */
using VeldaLin.Lineage.Textures;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VeldaLin.Lineage.Controls
{
    /// <summary>
    /// Draws a texture from the configured provider, optionally cropped to a source rectangle.
    /// The loaded bitmap is kept until the texture or source rectangle changes.
    /// </summary>
    public sealed class L2Texture : FrameworkElement
    {
        public static readonly DependencyProperty TextureProperty = DependencyProperty.Register(
            nameof(Texture), typeof(string), typeof(L2Texture),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, TextureChanged));

        public static readonly DependencyProperty SourceRectProperty = DependencyProperty.Register(
            nameof(SourceRect), typeof(Int32Rect), typeof(L2Texture),
            new FrameworkPropertyMetadata(Int32Rect.Empty, FrameworkPropertyMetadataOptions.AffectsRender, TextureChanged));

        private BitmapSource bitmap;
        private ImageSource drawing;
        private Size drawingSize;

        public string Texture { get { return (string)GetValue(TextureProperty); } set { SetValue(TextureProperty, value); } }
        public Int32Rect SourceRect { get { return (Int32Rect)GetValue(SourceRectProperty); } set { SetValue(SourceRectProperty, value); } }

        public L2Texture()
        {
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        }

        /// <summary>
        /// Both properties use this callback, so either change discards the cached bitmap and
        /// drawing. AffectsRender then triggers a new OnRender that reloads them.
        /// </summary>
        private static void TextureChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            var element = (L2Texture)sender;
            element.bitmap = null;
            element.drawing = null;
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            if (RenderSize.Width <= 0 || RenderSize.Height <= 0 || string.IsNullOrEmpty(Texture)) return;

            if (bitmap == null)
            {
                bitmap = L2TextureResources.Provider.Load(Texture);
                if (bitmap != null && !SourceRect.IsEmpty)
                {
                    var atlasRect = SourceRect;
                    // Bounds are compared as X > PixelWidth - Width instead of X + Width >
                    // PixelWidth, which cannot overflow. On a 64-pixel-wide bitmap, X 48 with
                    // Width 16 passes, while X 49 fails.
                    if (atlasRect.X < 0 || atlasRect.Y < 0 || atlasRect.Width <= 0 || atlasRect.Height <= 0
                        || atlasRect.X > bitmap.PixelWidth - atlasRect.Width
                        || atlasRect.Y > bitmap.PixelHeight - atlasRect.Height)
                    {
                        // With the bitmap cleared, nothing is drawn, and the load is retried on
                        // the next render.
                        bitmap = null;
                        return;
                    }

                    bitmap = new CroppedBitmap(bitmap, atlasRect);
                    bitmap.Freeze();
                }
            }

            if (bitmap == null) return;
            // The drawing is rebuilt only on first use or after a resize. Uncropped textures go
            // through BitmapHelper at the current size, while a cropped bitmap is drawn as is and
            // stretched into the render rectangle.
            if (drawing == null || drawingSize != RenderSize)
            {
                drawingSize = RenderSize;
                drawing = SourceRect.IsEmpty
                    ? BitmapHelper.CreateGameTextureImage(bitmap, RenderSize.Width, RenderSize.Height)
                    : bitmap;
            }

            context.DrawImage(drawing, new Rect(RenderSize));
        }
    }
}
