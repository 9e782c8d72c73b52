/*
 * A point of the game world.
 */
namespace VeldaLin.Entities
{
    /// <summary>
    /// Coordinates are int, unlike Point2D's doubles; the parameterless constructor leaves all
    /// three at zero.
    /// </summary>
    public class Point3D
    {
        public Point3D()
        {
        }

        public Point3D(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
    }
}
