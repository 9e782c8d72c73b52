/*
 * Which renderer draws the map's 3D view, as stored in GlobalConfig.Map3D. The one renderer the
 * program has is the external Godot viewer (the "renderer-godot" package), so it is also the default.
 */
namespace VeldaLin.Services
{
    public enum Map3DRenderer
    {
        Godot
    }
}
