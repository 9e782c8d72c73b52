/*
 * Draws a combat zone onto a canvas, with the outer polygon and its inner polygons scaled so that
 * the outer zone's bounding box fits the control. The drawing is redone whenever the CombatZone
 * dependency property is replaced or the control is resized, and each redraw clears the canvas
 * first. CalculateScaleFactor stores the outer zone's bounds in fields that CreatePolygon then
 * reads, so it must run before any polygon is built.
 */
using VeldaLin.Entities;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Polygon = System.Windows.Shapes.Polygon;

namespace VeldaLin.Views.Settings
{
    public partial class PolygonDrawer : UserControl
    {
        /// <summary>
        /// These hold the outer zone's bounds in world units and serve as the origin shift in
        /// CreatePolygon. Inner zones are shifted by the same values, so they stay aligned with the
        /// outer zone.
        /// </summary>
        private double _minX, _maxX, _minY, _maxY;

        /// <summary>
        /// The callback runs only when a different zone object is assigned, so edits to points
        /// inside the same object do not trigger a redraw.
        /// </summary>
        public static readonly DependencyProperty CombatZoneProperty =
            DependencyProperty.Register(nameof(CombatZone), typeof(WorldCombatZone), typeof(PolygonDrawer),
            new PropertyMetadata(null, OnCombatZoneChanged));

        public WorldCombatZone CombatZone
        {
            get { return (WorldCombatZone)GetValue(CombatZoneProperty); }
            set { SetValue(CombatZoneProperty, value); }
        }

        public PolygonDrawer()
        {
            InitializeComponent();
            // The scale depends on ActualWidth and ActualHeight, so any size change needs a fresh
            // drawing.
            this.SizeChanged += OnSizeChanged;
        }

        private static void OnCombatZoneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PolygonDrawer)d;
            control.DrawPolygon((WorldCombatZone)e.NewValue);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawPolygon(CombatZone);
        }

        public void DrawPolygon(WorldCombatZone combatZone)
        {
            DrawingCanvas.Children.Clear();

            if (combatZone == null || combatZone.IsEmpty())
                return;

            // This call must come before CreatePolygon because it sets _minX and _minY.
            double scaleFactor = CalculateScaleFactor(combatZone);

            if (combatZone.OuterZone != null && combatZone.OuterZone.Points.Count > 0)
            {
                // The outer zone is filled green at alpha 50 of 255. Inner zones are added
                // afterwards in opaque white, so they are painted on top of it.
                var outerZone = CreatePolygon(combatZone.OuterZone.Points, new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 0, 255, 0)), scaleFactor);
                DrawingCanvas.Children.Add(outerZone);
            }

            foreach (var zone in combatZone.InnerZones)
            {
                if (zone.Points.Count > 0)
                {
                    var innerZone = CreatePolygon(zone.Points, Brushes.White, scaleFactor);
                    DrawingCanvas.Children.Add(innerZone);
                }
            }
        }

        private Polygon CreatePolygon(System.Collections.Generic.IEnumerable<Point2D> points, Brush fillBrush, double scaleFactor)
        {
            var polygon = new Polygon
            {
                Fill = fillBrush,
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };

            foreach (var point in points)
            {
                // Example: outer X spans 1000 to 3000 and Y spans 500 to 1500 on a 400x400
                // control, so the scale is min(0.2, 0.4) = 0.2, and the point (2000, 1000) maps to
                // (200, 100).
                var mappedPoint = new System.Windows.Point(
                    (point.X - _minX) * scaleFactor,
                    (point.Y - _minY) * scaleFactor);
                polygon.Points.Add(mappedPoint);
            }

            return polygon;
        }

        private double CalculateScaleFactor(WorldCombatZone combatZone)
        {
            _minX = combatZone.OuterZone.Points.Min(p => p.X);
            _maxX = combatZone.OuterZone.Points.Max(p => p.X);
            _minY = combatZone.OuterZone.Points.Min(p => p.Y);
            _maxY = combatZone.OuterZone.Points.Max(p => p.Y);

            double polygonWidth = _maxX - _minX;
            double polygonHeight = _maxY - _minY;

            double canvasWidth = this.ActualWidth;
            double canvasHeight = this.ActualHeight;

            // Before layout both sizes are 0, so points are drawn unscaled; the SizeChanged
            // handler redraws once real sizes exist.
            if (canvasWidth == 0 || canvasHeight == 0)
                return 1;

            // A side under one world unit (a line or a point) counts as one.
            double scaleX = canvasWidth / System.Math.Max(polygonWidth, 1);
            double scaleY = canvasHeight / System.Math.Max(polygonHeight, 1);

            // Taking the smaller factor keeps the aspect ratio while fitting both dimensions.
            return System.Math.Min(scaleX, scaleY);
        }
    }
}
