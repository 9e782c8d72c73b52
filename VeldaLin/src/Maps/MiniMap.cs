/*
 * Holds the minimap table. Each zone is one block with bounds, an axis point and per-level floors,
 * and each floor has a height range, an optional radius and an optional bit-grid shape.
 * MiniMapCatalog reads the data file once on first use, parses each valid line into a row and
 * groups the rows by block into zones. Lookups scan zones in file order and floors in ascending
 * number, so the first match wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VeldaLin.Maps {
    // A minimap floor's optional coverage is one 256x256 bit grid over its
    // block's bounds; a set bit means this floor covers that patch.
    public sealed class MiniMapFloor {
        /// <summary>
        /// A shape is therefore 256 * 256 / 8 = 8192 bytes, one bit per patch.
        /// </summary>
        public const int ShapeSize = 256;

        internal MiniMapFloor(int number, int minZ, int maxZ, string imagePath) {
            Number = number;
            MinZ = minZ;
            MaxZ = maxZ;
            ImagePath = imagePath;
        }

        public int Number { get; }
        public int MinZ { get; }
        public int MaxZ { get; }
        public string ImagePath { get; }

        // Measured around the zone's axis; 0 means no radius limit.
        public int Radius { get; internal set; }

        // Null for a plain rectangle.
        internal byte[] Shape { get; set; }
    }

    // One block of the minimap table: the block's bounds and one image per
    // level, ordered by floor number.
    public sealed class MiniMapZone {
        internal MiniMapZone(string name, int blockX, int blockY, int minX, int minY, int maxX, int maxY,
            int axisX, int axisY, MiniMapFloor[] floors) {
            Name = name;
            BlockX = blockX;
            BlockY = blockY;
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            AxisX = axisX;
            AxisY = axisY;
            Floors = Array.AsReadOnly(floors);
        }

        public string Name { get; }
        public int BlockX { get; }
        public int BlockY { get; }
        public int MinX { get; }
        public int MinY { get; }
        public int MaxX { get; }
        public int MaxY { get; }
        public int AxisX { get; }
        public int AxisY { get; }
        public bool IsRound { get; internal set; }
        public string GroundName { get; internal set; }
        public IReadOnlyList<MiniMapFloor> Floors { get; }

        // A position outside a floor's radius ends the search; otherwise the
        // first floor whose height range and shape cover the point wins.
        public MiniMapFloor FindFloor(int x, int y, int z) {
            // The bounds are inclusive on every side.
            if (x < MinX || x > MaxX || y < MinY || y > MaxY)
                return null;
            foreach (var floor in Floors) {
                if (z < floor.MinZ || z > floor.MaxZ)
                    continue;
                var dx = (long)x - AxisX;
                var dy = (long)y - AxisY;
                // Compares squared distances in long, so no square root is needed.
                if (floor.Radius > 0 && dx * dx + dy * dy > (long)floor.Radius * floor.Radius)
                    return null;
                if (floor.Shape == null || IsOnShape(floor.Shape, x, y))
                    return floor;
            }
            return null;
        }

        private bool IsOnShape(byte[] shape, int x, int y) {
            // Maps the point linearly onto 256 columns and clamps the far edge: with MinX 0 and
            // MaxX 32768, x 16384 gives column 128, and x 32768 gives 256, which is clamped to
            // 255. Parsed rows always have MaxX > MinX, so the divisor is positive.
            var col = (int)Math.Min(MiniMapFloor.ShapeSize - 1, (long)(x - MinX) * MiniMapFloor.ShapeSize / (MaxX - MinX));
            var bit = (int)Math.Min(MiniMapFloor.ShapeSize - 1, (long)(y - MinY) * MiniMapFloor.ShapeSize / (MaxY - MinY))
                * MiniMapFloor.ShapeSize + col;
            // Bits are read least significant first: index 10 is bit 2 of byte 1.
            return (shape[bit >> 3] & (1 << (bit & 7))) != 0;
        }
    }

    public static class MiniMapCatalog {
        /// <summary>
        /// Filled by the static initializer on first use of the class; UseZones can swap in another
        /// table later.
        /// </summary>
        public static IReadOnlyList<MiniMapZone> Zones { get; private set; } = LoadFromBaseDb();

        // Each line holds '='-separated fields; the last one is empty for a
        // rectangular floor, otherwise base64 of the 256x256 bit grid.
        private const string Collection = "MiniMaps";

        internal static void UseZones(IReadOnlyList<MiniMapZone> zones) {
            Zones = zones;
        }

        public static bool TryFind(int x, int y, int z, out MiniMapZone zone, out MiniMapFloor floor) {
            // Returns the first zone in list order with a matching floor; both outputs are null on
            // failure.
            foreach (var candidate in Zones) {
                floor = candidate.FindFloor(x, y, z);
                if (floor != null) {
                    zone = candidate;
                    return true;
                }
            }
            zone = null;
            floor = null;
            return false;
        }

        public static MiniMapZone FindByBlock(int blockX, int blockY) {
            return Zones.FirstOrDefault(zone => zone.BlockX == blockX && zone.BlockY == blockY);
        }

        public static bool ReplacesFloorTiles(int blockX, int blockY) {
            return FindByBlock(blockX, blockY) != null;
        }

        public static bool TryGetPositionText(int x, int y, int z, out string text) {
            // An arithmetic shift floors negative values: x = -1 gives block 19, and x = 32768
            // gives block 21.
            var blockX = (x >> 15) + 20;
            var blockY = (y >> 15) + 18;
            var zone = FindByBlock(blockX, blockY);
            if (zone == null) {
                text = null;
                return false;
            }
            var floor = zone.FindFloor(x, y, z);
            // Only the block must exist. A point with no matching floor shows the zone's ground
            // name and "Ground", for example "(20,18) name / Level 2" when floor 2 matches.
            text = string.Format("({0},{1}) {2} / Level {3}",
                blockX,
                blockY,
                floor == null ? zone.GroundName : zone.Name,
                floor == null ? "Ground" : floor.Number.ToString());
            return true;
        }

        public static IReadOnlyList<MiniMapZone> ParseTable(IEnumerable<string> lines) {
            var rows = new List<Row>();
            foreach (var line in lines) {
                // Malformed lines are skipped without notice.
                if (Row.TryParse(line, out var row))
                    rows.Add(row);
            }
            // GroupBy keeps the order in which blocks first appear, and TryFind later scans zones
            // in that order.
            return rows.GroupBy(row => new { row.BlockX, row.BlockY })
                .Select(group => {
                    // Bounds, axis, names and roundness come only from the row of the
                    // lowest-numbered floor; other rows add just their floor, and duplicate floor
                    // numbers are all kept.
                    var header = group.OrderBy(row => row.Floor.Number).First();
                    return new MiniMapZone(
                        header.Name,
                        header.BlockX,
                        header.BlockY,
                        header.MinX,
                        header.MinY,
                        header.MaxX,
                        header.MaxY,
                        header.AxisX,
                        header.AxisY,
                        group.Select(row => row.Floor).OrderBy(floor => floor.Number).ToArray()){
                        IsRound = header.IsRound,
                        GroundName = header.GroundName
                    };
                }).ToList().AsReadOnly();
        }

        private static IReadOnlyList<MiniMapZone> LoadFromBaseDb() {
            try {
                return ParseTable(Core.Utils.DataFileUtils.ReadDataFileLine(Collection));
            } catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException) {
                return new List<MiniMapZone>().AsReadOnly();
            }
        }

        private sealed class Row {
            private const int Columns = 25;

            public int BlockX;
            public int BlockY;
            public int MinX;
            public int MinY;
            public int MaxX;
            public int MaxY;
            public int AxisX;
            public int AxisY;
            public bool IsRound;
            public string Name;
            public string GroundName;
            public MiniMapFloor Floor;

            public static bool TryParse(string line, out Row row) {
                row = null;
                var fields = line.Split('=');
                if (fields.Length != Columns)
                    return false;
                // Field 0 is never parsed. Fields 1 to 12 must be plain integers with an optional
                // leading sign, and fields 16 to 23 are not read.
                var numbers = new int[13];
                for (var i = 1; i < numbers.Length; i++) {
                    if (!int.TryParse(fields[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out numbers[i]))
                        return false;
                }
                var floorNumber = numbers[3];
                var floor = new MiniMapFloor(
                    floorNumber,
                    numbers[8],
                    numbers[9],
                    $@"Maps\mini\{numbers[1]}_{numbers[2]}\floor_{floorNumber:D2}.jpg"){
                    Radius = numbers[10]
                };
                var shape = fields[24];
                // A bad shape rejects the whole line instead of falling back to a rectangle.
                if (shape.Length > 0 && !TryDecodeShape(shape, floor))
                    return false;
                row = new Row {
                    BlockX = numbers[1],
                    BlockY = numbers[2],
                    MinX = numbers[4],
                    MinY = numbers[5],
                    MaxX = numbers[6],
                    MaxY = numbers[7],
                    AxisX = numbers[11],
                    AxisY = numbers[12],
                    IsRound = fields[13] == "1",
                    Name = fields[14],
                    GroundName = fields[15],
                    Floor = floor
                };
                // Lines with empty or inverted bounds are rejected.
                return row.MaxX > row.MinX && row.MaxY > row.MinY;
            }

            private static bool TryDecodeShape(string text, MiniMapFloor floor) {
                try {
                    // Padding restores stripped '=' characters: 10 characters become 12 before
                    // decoding.
                    floor.Shape = System.Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
                }
                catch (FormatException) {
                    return false;
                }
                // Only a grid of exactly 8192 bytes is accepted.
                return floor.Shape.Length == MiniMapFloor.ShapeSize * MiniMapFloor.ShapeSize / 8;
            }
        }
    }
}
