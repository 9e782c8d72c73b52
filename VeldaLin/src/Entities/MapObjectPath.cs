/*
 * A map polyline: each added 3D point keeps only X and Y, so height is dropped. Drawing and
 * coloring do nothing.
 */
using System.Collections.Generic;

namespace VeldaLin.Entities
{
    public class MapObjectPath : MapObject
    {
        public List<Point2D> RealWorldPoints { get; } = new List<Point2D>();

        public void AddPoint(Point3D point)
        {
            RealWorldPoints.Add(new Point2D(point.X, point.Y));
        }

        override public void Redraw()
        {
        }

        override public void SetColor(object subject, object brush = null)
        {
        }
    }
}
