/*
 * Checks MapTiles.Resolve, which puts in the ocean tile when a block JPEG is missing and asks the
 * exists delegate only about block names, and DecodeWidth, which rounds a screen width up to 1024
 * or 2048 and gives 0 above that.
 */
using System.Collections.Generic;
using System.Linq;
using VeldaLin.Maps;
using Xunit;

namespace VeldaLin.Tests.Maps
{
    public class MapTilesTests
    {
        [Fact]
        public void MissingBlockTilesFallBackToTheOceanAndDecodeWidthFollowsTheScreenSize()
        {
            var asked = new List<string>();
            // Records each path Resolve asks about and reports every file as missing.
            bool Missing(string path) { asked.Add(path); return false; }

            Assert.Equal(MapTiles.Ocean, MapTiles.Resolve(@"Maps\20_18.jpg", Missing));
            // A suffixed block name, forward slashes and an upper-case extension still count as a
            // block tile.
            Assert.Equal(MapTiles.Ocean, MapTiles.Resolve("maps/20_18_1.JPG", Missing));
            Assert.Equal(MapTiles.Ocean, MapTiles.Resolve(MapTiles.Ocean, Missing));
            Assert.Equal(@"Maps\20_18.jpg", MapTiles.Resolve(@"Maps\20_18.jpg", _ => true));
            // Other images and a null path keep their own handling; exists is not asked for them.
            Assert.Equal(@"Maps\mini\20_18\floor_01.jpg", MapTiles.Resolve(@"Maps\mini\20_18\floor_01.jpg", Missing));
            Assert.Equal(@"Maps\20_18.png", MapTiles.Resolve(@"Maps\20_18.png", Missing));
            Assert.Null(MapTiles.Resolve(null, Missing));
            // Three asks: the two block names and the ocean path itself.
            Assert.Equal(3, asked.Count);

            // Widths up to 1024, including 0, give 1024; widths up to 2048 give 2048; anything
            // wider gives 0.
            Assert.Equal(new[] { 1024, 1024, 2048, 2048, 0 },
                new[] { 0, 1024, 1024.5, 2048, 2049 }.Select(MapTiles.DecodeWidth));
        }
    }
}
