/*
 * Converts between the app's point types and WPF's Point, keeping X and Y only. A null Point3D
 * becomes the origin.
 */
using VeldaLin.Entities;
using System.Windows;

namespace VeldaLin.Entities
{
    public static class Point3DWpfExtensions
    {
        public static Point ToPoint(this Point3D point)
        {
            if (point == null) return new Point();
            return new Point(point.X, point.Y);
        }

        public static Point ToWpfPoint(this Point2D point)
        {
            return new Point(point.X, point.Y);
        }

        public static Point2D ToPoint2D(this Point point)
        {
            return new Point2D(point.X, point.Y);
        }
    }
}
