/*
 * Stand-in for the 3D map view, which hosts the outside viewer program (not in this build). Only its
 * StopRenderers remains: it asks each viewer process this program started to close.
 */
using System;

namespace VeldaLin.Controls.World3D.Godot
{
    internal static class GodotMapView
    {
        public static void StopRenderers()
        {
            lock (GodotRenderer.Processes)
                foreach (var process in GodotRenderer.Processes)
                {
                    try
                    {
                        process.CloseMainWindow();
                    }
                    catch (InvalidOperationException)
                    {
                        // already ended
                    }
                }
        }
    }
}
