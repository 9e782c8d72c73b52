/*
 * A region file's bytes as the native geodata reader takes them: the address of the pinned array,
 * its length and the region's coordinates. Valid only while GeoDataStore.WithRegions keeps the
 * array pinned.
 */
using System;

namespace VeldaLin.External
{
    public readonly struct GeoRegionBuffer
    {
        public GeoRegionBuffer(IntPtr data, uint length, int x, int y)
        {
            Data = data;
            Length = length;
            X = x;
            Y = y;
        }

        public IntPtr Data { get; }
        public uint Length { get; }
        public int X { get; }
        public int Y { get; }
    }
}
