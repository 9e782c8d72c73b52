using System;
using System.Linq;
using VeldaLin.Maps;
using Xunit;

namespace VeldaLin.Tests.Maps
{
    // The minimap table; MiniMapCatalog reads the shipped example collection (Data/Collections/MiniMaps.txt):
    // block 20_18 over 0..32767, floor 1 at z -4000..-1001, floor 2 at z -1000..3000 within 12000 of (16384, 16384).
    public class MiniMapTests
    {
        [Fact]
        public void APositionFindsItsZoneAndFloorAndReadsAsPositionText()
        {
            Assert.True(MiniMapCatalog.TryFind(16384, 20000, 0, out var zone, out var floor));
            Assert.Equal(("Example hall", 2, @"Maps\mini\20_18\floor_02.jpg"), (zone.Name, floor.Number, floor.ImagePath));
            Assert.True(MiniMapCatalog.TryGetPositionText(16384, 20000, 0, out var text));
            Assert.Equal("(20,18) Example hall / Level 2", text);
            Assert.True(MiniMapCatalog.ReplacesFloorTiles(20, 18));
        }

        [Fact]
        public void OutsideAFloorsRadiusOrHeightTheBlockShowsItsGroundAndOutsideEveryBlockNothing()
        {
            Assert.Equal(1, MiniMapCatalog.Zones.Single().FindFloor(100, 100, -2000).Number);
            // In floor 2's height but outside its radius; above every floor.
            foreach (var (x, y, z) in new[] { (100, 100, 0), (16384, 16384, 5000) })
            {
                Assert.False(MiniMapCatalog.TryFind(x, y, z, out var zone, out var floor));
                Assert.Equal((null, null), (zone, floor));
                Assert.True(MiniMapCatalog.TryGetPositionText(x, y, z, out var text));
                Assert.Equal("(20,18) Example field / Level Ground", text);
            }
            // x -1 and 32768 lie in blocks 19 and 21.
            foreach (var x in new[] { -1, 32768 })
            {
                Assert.False(MiniMapCatalog.TryFind(x, 100, -2000, out _, out _));
                Assert.False(MiniMapCatalog.TryGetPositionText(x, 100, -2000, out var text));
                Assert.Null(text);
            }
            Assert.False(MiniMapCatalog.ReplacesFloorTiles(21, 18));
        }

        [Fact]
        public void ABitGridLimitsAFloorAndAPositionBetweenFloorsHasNone()
        {
            // Floor 1 covers the left half of block 21_18 (columns 0..127 of every row), floor 3 all of it.
            var shape = new byte[8192];
            for (int row = 0; row < 256; row++)
                Array.Fill(shape, (byte)0xFF, row * 32, 16);
            string Line(string floor, string bounds, string z, string grid) =>
                $"1=21=18={floor}={bounds}={z}=0=0=0=0=Tower=Yard========={grid}";
            var zones = MiniMapCatalog.ParseTable(new[]
            {
                Line("3", "32768=0=65535=32767", "200=299", ""),
                Line("1", "32768=0=65535=32767", "0=99", Convert.ToBase64String(shape).TrimEnd('=')),
                // Rejected: inverted bounds, a shape that is no base64, a short line.
                Line("2", "65535=0=32768=32767", "100=199", ""),
                Line("2", "32768=0=65535=32767", "100=199", "@@@@"),
                "1=21=18=2=32768=0=65535=32767=100=199",
            });

            var zone = Assert.Single(zones);
            Assert.Equal(new[] { 1, 3 }, zone.Floors.Select(f => f.Number));
            Assert.Equal(1, zone.FindFloor(32768 + 16000, 500, 50)?.Number);     // column 125
            Assert.Null(zone.FindFloor(32768 + 17000, 500, 50));                 // column 132
            Assert.Null(zone.FindFloor(32768 + 17000, 500, 150));
            Assert.Equal(3, zone.FindFloor(65535, 32767, 250)?.Number);
            Assert.Null(zone.FindFloor(65536, 500, 250));
        }
    }
}
