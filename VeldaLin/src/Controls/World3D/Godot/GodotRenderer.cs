/*
 * Stand-in for the 3D map viewer's process handling. The viewer is an outside program that is not in
 * this build, so nothing here starts it and Processes stays empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace VeldaLin.Controls.World3D.Godot
{
    internal static class GodotRenderer
    {
        /// <summary>The viewer processes this program started.</summary>
        internal static readonly List<Process> Processes = new List<Process>();

        /// <summary>False when a viewer is still running after <paramref name="milliseconds"/>.</summary>
        public static bool WaitForAllExited(int milliseconds)
        {
            Process[] started;
            lock (Processes)
                started = Processes.ToArray();

            var clock = Stopwatch.StartNew();
            return started.All(p => p.WaitForExit((int)Math.Max(0, milliseconds - clock.ElapsedMilliseconds)));
        }
    }
}
