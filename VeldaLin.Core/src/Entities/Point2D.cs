/*
 * A point of a map plane, in world units.
 */
namespace VeldaLin.Entities
{
    public class Point2D
    {
        public Point2D()
        {
        }

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
