/*
 * The settings of the native geodata and pathfinding library. That library is not part of this
 * source, so nothing here calls into it; GraphicsRenderingManager sets
 * the GPU choice that the library is to read.
 */
namespace VeldaLin.External
{
    public static class L2GeoPathInterop
    {
        public static bool UseGpuAcceleration { get; set; }
    }
}
