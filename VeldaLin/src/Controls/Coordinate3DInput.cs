/*
 * Three boxes for a location in the world (X, Y, Z, whole numbers). When all three hold a number,
 * an edit sets X, Y and Z and raises CoordinateChanged; SetZonePoint shows a point without raising
 * it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VeldaLin.Entities;

namespace VeldaLin.Controls
{
    public class Coordinate3DInput : StackPanel
    {
        private readonly TextBox[] _boxes = new TextBox[3];
        private bool _showing;

        public Coordinate3DInput()
        {
            Orientation = Orientation.Horizontal;
            for (int i = 0; i < _boxes.Length; i++)
            {
                _boxes[i] = new TextBox { Width = 70, Margin = new Thickness(0, 0, 4, 0), ToolTip = "XYZ"[i].ToString() };
                _boxes[i].TextChanged += Box_TextChanged;
                Children.Add(_boxes[i]);
            }
        }

        public event EventHandler CoordinateChanged;

        public int X { get; private set; }
        public int Y { get; private set; }
        public int Z { get; private set; }

        public void SetZonePoint(Point3D point)
        {
            _showing = true;
            X = point.X;
            Y = point.Y;
            Z = point.Z;
            _boxes[0].Text = X.ToString(CultureInfo.InvariantCulture);
            _boxes[1].Text = Y.ToString(CultureInfo.InvariantCulture);
            _boxes[2].Text = Z.ToString(CultureInfo.InvariantCulture);
            _showing = false;
        }

        private void Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_showing || !TryRead(0, out int x) || !TryRead(1, out int y) || !TryRead(2, out int z))
                return;
            X = x;
            Y = y;
            Z = z;
            CoordinateChanged?.Invoke(this, EventArgs.Empty);
        }

        private bool TryRead(int box, out int value)
        {
            return int.TryParse(_boxes[box].Text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }
    }
}
