using System.Linq;
using VeldaLin.Core.Utils;
using VeldaLin.Entities;
using VeldaLin.External;
using Xunit;

namespace VeldaLin.Tests.Maps
{
    public class WalkableAreaTracerTests
    {
        // The cell of region 20_18's first corner: world (0, 0).
        const int OriginX = 20 * 2048, OriginY = 18 * 2048;

        // A dim x dim mask; each (x, y, size, value) fills a square.
        static byte[] Mask(int dim, params (int x, int y, int size, byte value)[] squares)
        {
            var mask = new byte[dim * dim];
            foreach (var s in squares)
                for (int y = s.y; y < s.y + s.size; y++)
                    for (int x = s.x; x < s.x + s.size; x++)
                        mask[y * dim + x] = s.value;
            return mask;
        }

        static string Text(Polygon polygon) => string.Join(" ", polygon.Points.Select(p => p.X + "," + p.Y));

        [Fact]
        public void AWalkableAreaBecomesItsLargestIslandWithItsHolesInWorldUnits()
        {
            // A 10x10 island with a 3x3 hole, and a separate 2x2 island.
            var area = new WalkableAreaResult { Success = true, Dimension = 16, OriginCellX = OriginX + 2, OriginCellY = OriginY,
                Mask = Mask(16, (0, 0, 10, 1), (3, 3, 3, 0), (12, 12, 2, 1)) };

            var zone = WalkableAreaTracer.Trace(area, 100);

            Assert.Equal("192,0 192,160 32,160 32,0", Text(zone.OuterZone));
            Assert.Equal("80,48 80,96 128,96 128,48", Text(Assert.Single(zone.InnerZones)));
        }

        [Fact]
        public void AHoleOfAThrownAwayIslandIsNoHoleOfTheZone()
        {
            // A 10x10 island, and a 5x5 island with a 3x3 hole.
            var mask = Mask(20, (0, 0, 10, 1), (12, 12, 5, 1), (13, 13, 3, 0));

            var zone = WalkableAreaTracer.Trace(mask, 20, OriginX, OriginY, 100);

            Assert.Equal("160,0 160,160 0,160 0,0", Text(zone.OuterZone));
            Assert.Empty(zone.InnerZones);
        }

        [Fact]
        public void NothingWalkableGivesNoZone()
        {
            Assert.Null(WalkableAreaTracer.Trace(null, 100));
            Assert.Null(WalkableAreaTracer.Trace(new WalkableAreaResult { Mask = Mask(4, (0, 0, 2, 1)), Dimension = 4 }, 100));
            Assert.Null(WalkableAreaTracer.Trace(new byte[15], 4, OriginX, OriginY, 100));
            Assert.Null(WalkableAreaTracer.Trace(new byte[16], 4, OriginX, OriginY, 100));
        }

        [Fact]
        public void SmallHolesAreLeftOutAndTheVertexBudgetSimplifiesTheRings()
        {
            var smallHole = Mask(10, (0, 0, 10, 1), (3, 3, 2, 0));
            Assert.Empty(WalkableAreaTracer.Trace(smallHole, 10, OriginX, OriginY, 100).InnerZones);
            Assert.Single(WalkableAreaTracer.Trace(smallHole, 10, OriginX, OriginY, 100, minHoleCells: 4).InnerZones);

            // The outer ring takes 4 of the points; the hole's 4 corners fit in 8, not in 7.
            var hole = Mask(10, (0, 0, 10, 1), (3, 3, 3, 0));
            Assert.Empty(WalkableAreaTracer.Trace(hole, 10, OriginX, OriginY, 7).InnerZones);
            Assert.Single(WalkableAreaTracer.Trace(hole, 10, OriginX, OriginY, 8).InnerZones);

            // A staircase triangle of 16 rows has 34 corners; a budget under 4 counts as 4.
            var stairs = new byte[16 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x <= y; x++)
                    stairs[y * 16 + x] = 1;
            Assert.Equal(34, WalkableAreaTracer.Trace(stairs, 16, OriginX, OriginY, 100).OuterZone.Points.Count);
            Assert.Equal(10, WalkableAreaTracer.Trace(stairs, 16, OriginX, OriginY, 10).OuterZone.Points.Count);
            Assert.Equal("16,0 256,256 0,256 0,0", Text(WalkableAreaTracer.Trace(stairs, 16, OriginX, OriginY, 0).OuterZone));
        }
    }
}
