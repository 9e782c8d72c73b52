/*
 * A closed outline on the map plane, its corners in order.
 */
using System.Collections.Generic;

namespace VeldaLin.Entities
{
    public class Polygon
    {
        public List<Point2D> Points { get; set; } = new List<Point2D>();
    }
}
