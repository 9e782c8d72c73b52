/*
 * Stand-in for the 3D map viewer's runtime lookup. The viewer (the "renderer-godot" package) is an
 * outside program that is not in this build; this finds its installed module through Core's
 * RendererModule in the program folder and remembers the answer until NotifyChanged says the
 * installed files changed.
 */
using System;

namespace VeldaLin.Controls.World3D.Godot
{
    internal static class GodotRuntime
    {
        /// <summary>The viewer protocol this program speaks; 1 also accepts the legacy pair of files.</summary>
        private const int Protocol = 1;

        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private static Lazy<RendererModule> _module = NewLookup();

        /// <summary>The installed viewer module for this program's protocol, or null.</summary>
        public static RendererModule Find()
        {
            return _module.Value;
        }

        /// <summary>Any viewer is installed, whatever protocol it speaks.</summary>
        public static bool AnyInstalled => RendererModule.AnyInstalled(Folder);

        /// <summary>Called after the viewer package was installed or updated.</summary>
        public static void NotifyChanged()
        {
            _module = NewLookup();
        }

        private static Lazy<RendererModule> NewLookup()
        {
            return new Lazy<RendererModule>(() => RendererModule.Find(Folder, Protocol));
        }
    }
}
