/*
 * Coordinates of one geodata region.
 */
namespace VeldaLin.External
{
    /// <summary>
    /// A readonly struct: X and Y are set only by the constructor and never change afterwards.
    /// </summary>
    public readonly struct GeoRegionId
    {
        public GeoRegionId(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }
    }
}
