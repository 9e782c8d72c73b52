/*
 * Carries one viewport click: the picked object id, integer world coordinates, and the Shift, Ctrl
 * and right-button state.
 */
using System;

namespace VeldaLin.Controls.World3D.Godot
{
    /// <summary>A click in the 3D viewport: the picked object, its world position and the modifiers.</summary>
    public sealed class World3DClickEventArgs : EventArgs
    {
        public int ObjectId;
        public int WorldX;
        public int WorldY;
        public int WorldZ;
        public bool Shift;
        public bool Ctrl;
        public bool RightButton;
    }
}
