/*
 * Builds and changes the WPF elements used to draw a map and hands them out as plain objects
 * through IMapObjectRenderer. Create methods build shapes, text and images from size and
 * color-string arguments. Set methods take those objects back, change them only when the runtime
 * type fits, and ignore anything else. Elements are added to the map or ruler canvas that
 * SetTargetCanvas provides. Until that call, and after Dispose, add and remove calls do nothing
 * and ContainsOnCanvas returns false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VeldaLin;          // IMapObjectRenderer

namespace VeldaLin.Platform
{
    // WPF implementation of IMapObjectRenderer. Wraps the WPF Canvas/Shape/Image/TextBlock types,
    // construction plus every property mutation (Set*) applied after an object is built.
    internal sealed class WpfMapRenderer : IMapObjectRenderer, IDisposable
    {
        private Canvas _canvas;
        private Canvas _rulerCanvas;

        // Sets the canvases that map objects and ruler objects are added to.
        public void SetTargetCanvas(Canvas mapCanvas, Canvas rulerCanvas)
        {
            _canvas = mapCanvas;
            _rulerCanvas = rulerCanvas;
        }

        public object CreateUserMarker(double width, double height, string strokeColor)
        {
            // The path draws a 6×6 box with an upward arrow above it. The 2 and 8 units of padding
            // leave room for the stroke and the arrow.
            return new Path
            {
                Width = width + 2,
                Height = height + 8,
                Data = Geometry.Parse("M1,8 H7 V14 H1 Z M4,8 V1 M1.5,3.5 L4,1 L6.5,3.5"),
                Fill = Brushes.Transparent,
                Stroke = (Brush)new BrushConverter().ConvertFromString(strokeColor),
                StrokeThickness = 1.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
        }

        public object CreateRectangle(double width, double height, string fillColor, string strokeColor, double strokeThickness)
        {
            return new Rectangle
            {
                Width = width,
                Height = height,
                Fill = string.IsNullOrEmpty(fillColor) ? null : (Brush)new BrushConverter().ConvertFromString(fillColor),
                Stroke = string.IsNullOrEmpty(strokeColor) ? null : (Brush)new BrushConverter().ConvertFromString(strokeColor),
                StrokeThickness = strokeThickness
            };
        }

        public object CreateLine(double x1, double y1, double x2, double y2, string strokeColor, double thickness)
        {
            return new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = (Brush)new BrushConverter().ConvertFromString(strokeColor),
                StrokeThickness = thickness,
                SnapsToDevicePixels = true
            };
        }

        public object CreateTextBlock(string text, string color, int fontSize, double width, double height)
        {
            return new TextBlock
            {
                Width = width,
                Height = height,
                Text = text,
                FontSize = fontSize,
                Foreground = (Brush)new BrushConverter().ConvertFromString(color),
                Background = Brushes.Transparent,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        public object CreateTileImage()
        {
            // Stretch.Fill scales the image to the size later set through SetImageSize.
            return new Image { Stretch = Stretch.Fill, Visibility = Visibility.Visible };
        }

        public void SetZIndex(object element, int z)
        {
            if (element is System.Windows.UIElement ui) System.Windows.Controls.Panel.SetZIndex(ui, z);
        }

        public void SetPosition(object element, double left, double top)
        {
            if (!(element is System.Windows.UIElement ui)) return;
            // Elements are placed with a TranslateTransform instead of Canvas.Left and Canvas.Top.
            // Inside a transform group, the first translate found is moved in place and the
            // group's other transforms are kept.
            if (ui.RenderTransform is TransformGroup tg)
            {
                foreach (System.Windows.Media.Transform t in tg.Children)
                {
                    if (t is TranslateTransform tt)
                    {
                        tt.X = left;
                        tt.Y = top;
                        return;
                    }
                }
            }
            else if (ui.RenderTransform is TranslateTransform singleTt)
            {
                singleTt.X = left;
                singleTt.Y = top;
                return;
            }
            // This also runs for a group with no translate, so the whole group is replaced, as is
            // any other single non-translate transform.
            ui.RenderTransform = new TranslateTransform(left, top);
        }

        public void SetStroke(object element, string color)
        {
            if (element is Shape shape) shape.Stroke = (Brush)new BrushConverter().ConvertFromString(color);
        }

        public void SetVisibility(object element, bool visible)
        {
            // Hidden keeps the element's layout space, unlike Collapsed.
            if (element is System.Windows.UIElement ui) ui.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        public void SetTextContent(object textBlock, string text)
        {
            if (textBlock is TextBlock tb) tb.Text = text;
        }

        public void SetImageSource(object image, object source)
        {
            // A source that is not an ImageSource clears the image.
            if (image is Image img) img.Source = source as System.Windows.Media.ImageSource;
        }

        public void SetImageSize(object image, double size)
        {
            if (image is Image img)
            {
                img.Width = size;
                img.Height = size;
            }
        }

        public void AddToCanvas(object element)
        {
            if (element is System.Windows.UIElement ui) _canvas?.Children.Add(ui);
        }

        public void AddToRuler(object element)
        {
            if (element is System.Windows.UIElement ui) _rulerCanvas?.Children.Add(ui);
        }

        public void RemoveFromCanvas(object element)
        {
            if (element is System.Windows.UIElement ui) _canvas?.Children.Remove(ui);
        }

        public bool ContainsOnCanvas(object element)
        {
            return element is System.Windows.UIElement ui && _canvas != null && _canvas.Children.Contains(ui);
        }

        public void AttachMouseDown(object element, Action<object, object> handler)
        {
            // Handlers receive the shape and the MouseButtonEventArgs as plain objects. The
            // wrapping lambda is not stored, so this subscription cannot be removed through this
            // class.
            if (element is Shape shape) shape.MouseDown += (s, e) =>
            {
                if (s != null) handler.Invoke(s, e);
            };
        }

        public void Dispose()
        {
            _canvas = null;
            _rulerCanvas = null;
        }
    }
}
