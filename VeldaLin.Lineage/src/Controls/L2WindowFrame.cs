/*
 * Draws a textured window frame around its content: a 38-pixel header strip built from texture
 * pieces, a body with a background image, a title, a close image, an optional minify button and an
 * optional resize grip. The constructor parses the template from inline XAML. OnApplyTemplate
 * finds the named parts, wires their mouse handlers and paints the images. Changes to BodyWidth or
 * BodyHeight resize the owner window (only when IsResizable) and rebuild the images, so a grip
 * drag that writes those properties feeds back through the same path. Textures come by name from
 * L2TextureResources.Provider, and a texture that loads as null is simply not drawn.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VeldaLin.Lineage.Textures;

namespace VeldaLin.Lineage.Controls
{
    public class L2WindowFrame : ContentControl
    {
        /// <summary>
        /// Shown by the template's title label through a TemplatedParent binding.
        /// </summary>
        public static readonly DependencyProperty TitleTextProperty =
            DependencyProperty.Register(nameof(TitleText), typeof(string), typeof(L2WindowFrame), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Default 332. The template binds the outer, header and body widths to it, and each change
        /// runs OnFrameSizeChanged.
        /// </summary>
        public static readonly DependencyProperty BodyWidthProperty =
            DependencyProperty.Register(nameof(BodyWidth), typeof(double), typeof(L2WindowFrame), new PropertyMetadata(332d, OnFrameSizeChanged));
        /// <summary>
        /// Default 390. Sets the body row's height; the header row adds a fixed 38 on top of it.
        /// </summary>
        public static readonly DependencyProperty BodyHeightProperty =
            DependencyProperty.Register(nameof(BodyHeight), typeof(double), typeof(L2WindowFrame), new PropertyMetadata(390d, OnFrameSizeChanged));
        /// <summary>
        /// Controls the grip's visibility and whether the owner window is sized from the body size.
        /// </summary>
        public static readonly DependencyProperty IsResizableProperty =
            DependencyProperty.Register(nameof(IsResizable), typeof(bool), typeof(L2WindowFrame), new PropertyMetadata(false, OnIsResizableChanged));
        /// <summary>
        /// The lower limit for grip drags, and (plus 32) the owner's MinWidth. It is not applied
        /// when BodyWidth is set directly.
        /// </summary>
        public static readonly DependencyProperty MinBodyWidthProperty =
            DependencyProperty.Register(nameof(MinBodyWidth), typeof(double), typeof(L2WindowFrame), new PropertyMetadata(192d));
        public static readonly DependencyProperty MinBodyHeightProperty =
            DependencyProperty.Register(nameof(MinBodyHeight), typeof(double), typeof(L2WindowFrame), new PropertyMetadata(120d));
        public static readonly DependencyProperty ContentMarginProperty =
            DependencyProperty.Register(nameof(ContentMargin), typeof(Thickness), typeof(L2WindowFrame), new PropertyMetadata(new Thickness(15, 5, 15, 15)));
        public static readonly DependencyProperty ContentBackgroundProperty =
            DependencyProperty.Register(nameof(ContentBackground), typeof(Brush), typeof(L2WindowFrame), new PropertyMetadata(Brushes.Transparent));
        public static readonly DependencyProperty TitleMarginProperty =
            DependencyProperty.Register(nameof(TitleMargin), typeof(Thickness), typeof(L2WindowFrame), new PropertyMetadata(new Thickness(0, 18, 0, 0)));
        /// <summary>
        /// Its change handler derives MinifyButtonMargin. The defaults already agree: a right
        /// margin of 14 gives 14 + 22 = 36.
        /// </summary>
        public static readonly DependencyProperty CloseButtonMarginProperty =
            DependencyProperty.Register(nameof(CloseButtonMargin), typeof(Thickness), typeof(L2WindowFrame), new PropertyMetadata(new Thickness(0, 18, 14, 0), OnCloseButtonMarginChanged));
        public static readonly DependencyProperty ShowMinifyButtonProperty =
            DependencyProperty.Register(nameof(ShowMinifyButton), typeof(bool), typeof(L2WindowFrame), new PropertyMetadata(false, OnShowMinifyButtonChanged));
        public static readonly DependencyProperty MinifyToolTipProperty =
            DependencyProperty.Register(nameof(MinifyToolTip), typeof(string), typeof(L2WindowFrame), new PropertyMetadata("Minify"));

        /// <summary>
        /// Read-only to callers. Only OnCloseButtonMarginChanged writes it, through this key.
        /// </summary>
        private static readonly DependencyPropertyKey MinifyButtonMarginPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(MinifyButtonMargin), typeof(Thickness), typeof(L2WindowFrame), new PropertyMetadata(new Thickness(0, 18, 36, 0)));

        public static readonly DependencyProperty MinifyButtonMarginProperty = MinifyButtonMarginPropertyKey.DependencyProperty;

        /// <summary>
        /// Frozen so that one instance can be shared by every frame. The normal stroke matches the
        /// template's initial glyph colour, #E1D7B9.
        /// </summary>
        private static readonly Brush MinifyGlyphBrush = Freeze(new SolidColorBrush(Color.FromRgb(225, 215, 185)));
        private static readonly Brush MinifyGlyphHotBrush = Freeze(new SolidColorBrush(Colors.White));

        /// <summary>
        /// Template parts stay null until OnApplyTemplate finds them, so the methods that use them
        /// check for null first.
        /// </summary>
        private Grid headerGrid;
        private Grid bodyGrid;
        private Image closeImage;
        // Set by a left press on the close image and cleared when the pointer leaves it.
        private bool closePressed;
        private Label titleLabel;
        private Thumb resizeThumb;
        private Border minifyButton;
        private System.Windows.Shapes.Path minifyGlyph;

        /// <summary>
        /// Raised when the left button is released over the minify button. The frame takes no other
        /// action on it.
        /// </summary>
        public event EventHandler MinifyRequested;

        public bool ShowMinifyButton
        {
            get { return (bool)GetValue(ShowMinifyButtonProperty); }
            set { SetValue(ShowMinifyButtonProperty, value); }
        }

        public string MinifyToolTip
        {
            get { return (string)GetValue(MinifyToolTipProperty); }
            set { SetValue(MinifyToolTipProperty, value); }
        }

        public Thickness MinifyButtonMargin
        {
            get { return (Thickness)GetValue(MinifyButtonMarginProperty); }
        }

        public Thickness TitleMargin
        {
            get { return (Thickness)GetValue(TitleMarginProperty); }
            set { SetValue(TitleMarginProperty, value); }
        }

        public Thickness CloseButtonMargin
        {
            get { return (Thickness)GetValue(CloseButtonMarginProperty); }
            set { SetValue(CloseButtonMarginProperty, value); }
        }

        private static void OnCloseButtonMarginChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Thickness margin = (Thickness)e.NewValue;
            // Puts the minify button 22 pixels further from the right edge than the close image,
            // at the same top. For example, 0,18,14,0 gives 0,18,36,0. Left and bottom are always
            // 0.
            d.SetValue(MinifyButtonMarginPropertyKey, new Thickness(0, margin.Top, margin.Right + 22, 0));
        }

        private static void OnShowMinifyButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((L2WindowFrame)d).UpdateMinifyVisibility();
        }

        /// <summary>
        /// Returns the same instance so a static field initializer can create and freeze a brush in
        /// one expression.
        /// </summary>
        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }

        public L2WindowFrame()
        {
            // These are local values, so they take precedence over any style setters for the same
            // properties.
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Top;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            Foreground = Brushes.Gainsboro;
            FontFamily = new FontFamily("Arial");
            FontSize = 12;
            // Each instance parses its own copy of the template.
            Template = CreateTemplate();

            // Application.Current can be null, for example when there is no WPF Application, so
            // the lookup is optional. When the style is found, it becomes the implicit ToolTip
            // style inside this control, and that includes the minify tooltip.
            Style tooltipStyle = Application.Current?.TryFindResource("L2FrameToolTipStyle") as Style;
            if (tooltipStyle != null)
            {
                Resources[typeof(ToolTip)] = tooltipStyle;
            }

            Style columnHeaderStyle = Application.Current?.TryFindResource("L2FrameListHeaderStyle") as Style;
            if (columnHeaderStyle != null)
            {
                Resources[typeof(DataGridColumnHeader)] = columnHeaderStyle;
            }

            // Window.GetWindow returns a window only once the control is in a window's tree. Size
            // changes made before loading cannot reach the owner, so they are applied again here.
            Loaded += delegate
            {
                ApplyOwnerWindowSize();
                UpdateFrameImages();
            };
        }

        public string TitleText
        {
            get { return (string)GetValue(TitleTextProperty); }
            set { SetValue(TitleTextProperty, value); }
        }

        public double BodyWidth
        {
            get { return (double)GetValue(BodyWidthProperty); }
            set { SetValue(BodyWidthProperty, value); }
        }

        public double BodyHeight
        {
            get { return (double)GetValue(BodyHeightProperty); }
            set { SetValue(BodyHeightProperty, value); }
        }

        public bool IsResizable
        {
            get { return (bool)GetValue(IsResizableProperty); }
            set { SetValue(IsResizableProperty, value); }
        }

        public double MinBodyWidth
        {
            get { return (double)GetValue(MinBodyWidthProperty); }
            set { SetValue(MinBodyWidthProperty, value); }
        }

        public double MinBodyHeight
        {
            get { return (double)GetValue(MinBodyHeightProperty); }
            set { SetValue(MinBodyHeightProperty, value); }
        }

        public Thickness ContentMargin
        {
            get { return (Thickness)GetValue(ContentMarginProperty); }
            set { SetValue(ContentMarginProperty, value); }
        }

        public Brush ContentBackground
        {
            get { return (Brush)GetValue(ContentBackgroundProperty); }
            set { SetValue(ContentBackgroundProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            headerGrid = GetTemplateChild("PART_HeaderGrid") as Grid;
            bodyGrid = GetTemplateChild("PART_BodyGrid") as Grid;
            closeImage = GetTemplateChild("PART_CloseImage") as Image;
            titleLabel = GetTemplateChild("PART_TitleLabel") as Label;
            resizeThumb = GetTemplateChild("PART_ResizeThumb") as Thumb;
            minifyButton = GetTemplateChild("PART_MinifyButton") as Border;
            minifyGlyph = GetTemplateChild("PART_MinifyGlyph") as System.Windows.Shapes.Path;

            // Hover swaps the glyph stroke between the two frozen brushes, and a left release
            // raises MinifyRequested.
            if (minifyButton != null)
            {
                minifyButton.MouseEnter += delegate (object _, MouseEventArgs __)
                {
                    minifyGlyph.Stroke = MinifyGlyphHotBrush;
                };
                minifyButton.MouseLeave += delegate (object _, MouseEventArgs __)
                {
                    minifyGlyph.Stroke = MinifyGlyphBrush;
                };
                minifyButton.MouseLeftButtonUp += delegate (object _, MouseButtonEventArgs e)
                {
                    // Marks the release as handled so that elements further up the tree do not
                    // process it as well.
                    e.Handled = true;
                    MinifyRequested?.Invoke(this, EventArgs.Empty);
                };
                UpdateMinifyVisibility();
            }

            if (headerGrid != null)
            {
                // A left press on the header starts a window drag.
                headerGrid.MouseDown += HeaderGrid_MouseDown;
            }

            if (closeImage != null)
            {
                closeImage.MouseEnter += CloseImage_MouseEnter;
                closeImage.MouseLeave += CloseImage_MouseLeave;
                closeImage.MouseUp += CloseImage_MouseUp;
                // Records the press so that CloseImage_MouseUp closes the window only after a
                // press that began here.
                closeImage.MouseLeftButtonDown += delegate { closePressed = true; };
            }

            if (titleLabel != null)
            {
                // The title label is a sibling drawn over the header grid, so presses on it would
                // not reach the grid's handler. It is wired to the same drag handler.
                titleLabel.PreviewMouseLeftButtonDown += HeaderGrid_MouseDown;
            }

            if (resizeThumb != null)
            {
                resizeThumb.DragDelta += ResizeThumb_DragDelta;
            }

            // Any property changes made before the parts existed were skipped, so visibility and
            // images are brought in line now.
            UpdateResizeVisibility();
            UpdateFrameImages();
        }

        /// <summary>
        /// Runs on every BodyWidth or BodyHeight change, including each grip drag step, and
        /// rebuilds all frame images each time.
        /// </summary>
        private static void OnFrameSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            L2WindowFrame frame = (L2WindowFrame)d;
            frame.ApplyOwnerWindowSize();
            frame.UpdateFrameImages();
        }

        private static void OnIsResizableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            L2WindowFrame frame = (L2WindowFrame)d;
            frame.ApplyOwnerWindowSize();
            frame.UpdateResizeVisibility();
        }

        /// <summary>
        /// Builds a two-row grid. Row 0 is the fixed 38-pixel header, with the title, close image
        /// and minify button laid over it. Row 1 is the body, sized by BodyHeight, with the content
        /// inside a margin and the grip at its bottom-right. The PART_ names are the ones
        /// OnApplyTemplate looks up. The minify button starts Collapsed until
        /// UpdateMinifyVisibility shows it.
        /// </summary>
        private ControlTemplate CreateTemplate()
        {
            string xaml = @"
<ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                 TargetType=""ContentControl"">
    <Grid Width=""{Binding BodyWidth, RelativeSource={RelativeSource TemplatedParent}}""
          HorizontalAlignment=""Center""
          VerticalAlignment=""Top""
          SnapsToDevicePixels=""True""
          UseLayoutRounding=""True"">
        <Grid.RowDefinitions>
            <RowDefinition Height=""38"" />
            <RowDefinition Height=""Auto"" />
        </Grid.RowDefinitions>

        <Grid x:Name=""PART_HeaderGrid""
              Grid.Row=""0""
              Width=""{Binding BodyWidth, RelativeSource={RelativeSource TemplatedParent}}""
              RenderOptions.BitmapScalingMode=""NearestNeighbor"" />

        <Grid x:Name=""PART_BodyGrid""
              Grid.Row=""1""
              Width=""{Binding BodyWidth, RelativeSource={RelativeSource TemplatedParent}}""
              Height=""{Binding BodyHeight, RelativeSource={RelativeSource TemplatedParent}}"">
            <Border Margin=""{Binding ContentMargin, RelativeSource={RelativeSource TemplatedParent}}""
                    Background=""{Binding ContentBackground, RelativeSource={RelativeSource TemplatedParent}}"">
                <ContentPresenter Content=""{TemplateBinding Content}""
                                  ContentTemplate=""{TemplateBinding ContentTemplate}""
                                  ContentStringFormat=""{TemplateBinding ContentStringFormat}"" />
            </Border>
        </Grid>

        <Label x:Name=""PART_TitleLabel""
               Grid.Row=""0""
               Margin=""{Binding TitleMargin, RelativeSource={RelativeSource TemplatedParent}}""
               HorizontalAlignment=""Center""
               VerticalAlignment=""Top""
               HorizontalContentAlignment=""Center""
               Content=""{Binding TitleText, RelativeSource={RelativeSource TemplatedParent}}""
               FontSize=""12""
               Foreground=""#E1D7B9""
               Focusable=""False"" />

        <Image x:Name=""PART_CloseImage""
               Grid.Row=""0""
               Margin=""{Binding CloseButtonMargin, RelativeSource={RelativeSource TemplatedParent}}""
               HorizontalAlignment=""Right""
               VerticalAlignment=""Top""
               Stretch=""None"" />

        <Border x:Name=""PART_MinifyButton""
                Grid.Row=""0""
                Width=""16""
                Height=""16""
                Margin=""{Binding MinifyButtonMargin, RelativeSource={RelativeSource TemplatedParent}}""
                HorizontalAlignment=""Right""
                VerticalAlignment=""Top""
                Background=""Transparent""
                Cursor=""Hand""
                ToolTip=""{Binding MinifyToolTip, RelativeSource={RelativeSource TemplatedParent}}""
                Visibility=""Collapsed"">
            <Path x:Name=""PART_MinifyGlyph""
                  Data=""M 2.5 2.5 L 13.5 2.5 L 13.5 13.5 L 2.5 13.5 Z M 2.5 9.5 L 13.5 9.5""
                  Stroke=""#E1D7B9""
                  StrokeThickness=""1.3""
                  StrokeLineJoin=""Round"" />
        </Border>

        <Thumb x:Name=""PART_ResizeThumb""
               Grid.Row=""1""
               Width=""16""
               Height=""16""
               Margin=""0,0,8,8""
               HorizontalAlignment=""Right""
               VerticalAlignment=""Bottom""
               Cursor=""SizeNWSE"">
            <Thumb.Template>
                <ControlTemplate TargetType=""Thumb"">
                    <Grid Background=""Transparent"">
                        <Path Data=""M 3 13 L 13 3 M 7 13 L 13 7 M 11 13 L 13 11""
                              Stroke=""#E1D7B9""
                              StrokeThickness=""1"" />
                    </Grid>
                </ControlTemplate>
            </Thumb.Template>
        </Thumb>
    </Grid>
</ControlTemplate>";
            // The bindings use RelativeSource TemplatedParent, so they resolve against this
            // control's properties.
            return (ControlTemplate)XamlReader.Parse(xaml);
        }

        private void UpdateFrameImages()
        {
            // Returns early if the template is not applied yet; OnApplyTemplate calls this method
            // again later.
            if (headerGrid == null || bodyGrid == null || closeImage == null)
            {
                return;
            }

            // The image width has a floor of 192 and the height a floor of 1. For example, a
            // BodyWidth of 150.4 gives 192, and a BodyHeight of 0 gives 1.
            int width = Math.Max(192, (int)Math.Round(BodyWidth));
            int height = Math.Max(1, (int)Math.Round(BodyHeight));

            headerGrid.Background = CreateHeaderBrush(width);
            bodyGrid.Background = new ImageBrush(MakeImage(L2Textures.LARGE_BG, width, height, true)) { Stretch = Stretch.None };
            SetCloseImage(false);
        }

        /// <summary>
        /// Lays out a strip of width × 38: a 32-pixel left cap, a stretched tile, a 128-pixel
        /// centre piece, another tile and a 32-pixel right cap, plus two 88×25 ornaments. For width
        /// 332: center = 102 and right = 230, so each tile is 70 wide, the right cap starts at 300,
        /// and the ornaments sit at x 8 and 236.
        /// </summary>
        private Brush CreateHeaderBrush(int width)
        {
            const int pieceSize = 128;

            double center = (width - pieceSize) / 2d;
            double right = center + pieceSize;
            DrawingGroup drawing = new DrawingGroup();
            // Guidelines at each piece boundary snap the seams to device pixels, so the joins
            // between pieces do not blur.
            drawing.GuidelineSet = new GuidelineSet(new[] { 0, 32, center, right, width - 32, width }, new double[] { 0, 38 });
            RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.NearestNeighbor);
            // This transparent rectangle fixes the drawing's bounds at the full strip.
            // Stretch.Fill then maps the strip correctly even when a texture is missing and leaves
            // a gap.
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, width, 38))));

            AddHeaderPart(drawing, L2Textures.LARGE_LEFT, 32, new Rect(0, 0, 32, 38));
            AddHeaderPart(drawing, L2Textures.LARGE_TILE, 4, new Rect(32, 0, center - 32, 38));
            AddHeaderPart(drawing, L2Textures.LARGE_CENTER, pieceSize, new Rect(center, 0, pieceSize, 38));
            AddHeaderPart(drawing, L2Textures.LARGE_TILE, 4, new Rect(right, 0, width - 32 - right, 38));
            AddHeaderPart(drawing, L2Textures.LARGE_RIGHT, 32, new Rect(width - 32, 0, 32, 38));

            AddHeaderOrnament(drawing, L2Textures.LARGE_ORNAMENT_LEFT, 8);
            AddHeaderOrnament(drawing, L2Textures.LARGE_ORNAMENT_RIGHT, width - 8 - 88);

            drawing.Freeze();
            DrawingBrush brush = new DrawingBrush(drawing) { Stretch = Stretch.Fill };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Crops the leftmost sourceWidth × 38 pixels and scales them into the destination. Pieces
        /// with no width are skipped: at width 192, center is 32 and right is 160, so both tiles
        /// have width 0.
        /// </summary>
        private void AddHeaderPart(DrawingGroup drawing, string texture, int sourceWidth, Rect destination)
        {
            if (destination.Width <= 0)
            {
                return;
            }

            BitmapSource source = L2TextureResources.Provider.Load(texture);
            if (source == null)
            {
                return;
            }

            CroppedBitmap crop = new CroppedBitmap(source, new Int32Rect(0, 0, sourceWidth, 38));
            crop.Freeze();
            drawing.Children.Add(new ImageDrawing(crop, destination));
        }

        /// <summary>
        /// Crops 88×25 from the texture's top-left and draws it 10 pixels below the top of the
        /// header.
        /// </summary>
        private void AddHeaderOrnament(DrawingGroup drawing, string texture, double left)
        {
            BitmapSource source = L2TextureResources.Provider.Load(texture);
            if (source == null)
            {
                return;
            }

            CroppedBitmap crop = new CroppedBitmap(source, new Int32Rect(0, 0, 88, 25));
            crop.Freeze();
            drawing.Children.Add(new ImageDrawing(crop, new Rect(left, 10, 88, 25)));
        }

        /// <summary>
        /// Returns null if the texture is missing. With stretch false, it returns the source
        /// unchanged and ignores width and height. Otherwise it passes the source to
        /// BitmapHelper.CreateGameTextureImage.
        /// </summary>
        private ImageSource MakeImage(string texture, int width, int height, bool stretch)
        {
            BitmapSource source = L2TextureResources.Provider.Load(texture);
            if (source == null)
            {
                return null;
            }

            if (!stretch)
            {
                return source;
            }

            return BitmapHelper.CreateGameTextureImage(source, width, height);
        }

        /// <summary>
        /// Sizes the owner only for resizable frames: the body plus 32 across and plus 38 (the
        /// header row) down. The defaults 332×390 give a 364×428 window with a 224×158 minimum.
        /// </summary>
        private void ApplyOwnerWindowSize()
        {
            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return;
            }

            if (IsResizable)
            {
                owner.Width = BodyWidth + 32;
                owner.Height = BodyHeight + 38;
                owner.MinWidth = MinBodyWidth + 32;
                owner.MinHeight = MinBodyHeight + 38;
            }
        }

        private void UpdateMinifyVisibility()
        {
            if (minifyButton == null)
            {
                return;
            }

            minifyButton.Visibility = ShowMinifyButton ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateResizeVisibility()
        {
            if (resizeThumb == null)
            {
                return;
            }

            resizeThumb.Visibility = IsResizable ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The grip is collapsed when the frame is not resizable, but the handler still refuses
            // the drag in that case.
            if (!IsResizable)
            {
                return;
            }

            // Clamps to the minimums and rounds to whole pixels. For example, a width of 200
            // dragged by -20 becomes 192, not 180. Setting the properties then runs
            // OnFrameSizeChanged.
            BodyWidth = Math.Round(Math.Max(MinBodyWidth, BodyWidth + e.HorizontalChange));
            BodyHeight = Math.Round(Math.Max(MinBodyHeight, BodyHeight + e.VerticalChange));
            e.Handled = true;
        }

        private void HeaderGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Window.DragMove throws unless the left button is down, so the handler acts only on
            // left presses.
            if (e.ChangedButton == MouseButton.Left)
            {
                Window owner = Window.GetWindow(this);
                if (owner != null)
                {
                    owner.DragMove();
                }
            }
        }

        private void CloseImage_MouseEnter(object sender, MouseEventArgs e)
        {
            SetCloseImage(true);
        }

        private void CloseImage_MouseLeave(object sender, MouseEventArgs e)
        {
            // Clears the press so that pressing, leaving and then releasing back over the image
            // does not close the window.
            closePressed = false;
            SetCloseImage(false);
        }

        /// <summary>
        /// Only a left click that began on the close image closes the window.
        /// </summary>
        private void CloseImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when the control has no owner window.
            Window owner = Window.GetWindow(this);
            if (owner != null && e.ChangedButton == MouseButton.Left && closePressed)
            {
                owner.Close();
            }
        }

        /// <summary>
        /// Called only from UpdateFrameImages after its null check and from handlers attached only
        /// when closeImage exists, so closeImage is never null here. The image is shown at its
        /// natural size.
        /// </summary>
        private void SetCloseImage(bool isMouseOver)
        {
            closeImage.Source = MakeImage(isMouseOver ? L2Textures.LARGE_CLOSE_OVER : L2Textures.LARGE_CLOSE, 16, 16, false);
        }
    }
}
