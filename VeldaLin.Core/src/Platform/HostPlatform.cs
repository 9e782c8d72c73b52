/*
 * Facts about the machine the program runs on. Logs live in a Logs folder beside the program, as
 * its settings do (Settings/settings.xml under the application folder).
 */
using System;
using System.IO;

namespace VeldaLin.Platform
{
    public sealed class HostPlatform
    {
        public static HostPlatform Current { get; } = new HostPlatform();

        private HostPlatform()
        {
            LogsDirectory = Path.Combine(AppContext.BaseDirectory, "Logs");
            IsWindows = OperatingSystem.IsWindows();
        }

        public string LogsDirectory { get; }
        public bool IsWindows { get; }
    }
}
