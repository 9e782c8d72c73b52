/*
 * The walkable area around a point, as the native geodata library reports it: a square row-major
 * mask of Dimension x Dimension cells (nonzero = walkable) whose first cell is the geodata cell
 * (OriginCellX, OriginCellY). WalkableAreaTracer turns it into a combat zone.
 */
namespace VeldaLin.External
{
    public class WalkableAreaResult
    {
        public bool Success { get; set; }
        public byte[] Mask { get; set; }
        public int Dimension { get; set; }
        public int OriginCellX { get; set; }
        public int OriginCellY { get; set; }
    }
}
