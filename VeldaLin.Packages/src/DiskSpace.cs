using System;
using System.IO;

namespace VeldaLin.Packages
{
    /// <summary>Free space on the application's drive.</summary>
    internal static class DiskSpace
    {
        internal static void Check(string root, long needed)
        {
            long free;
            // Paths with no drive letter, such as network shares, skip the check.
            try { free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace; }
            catch (ArgumentException) { return; } // no drive behind it: let the writes answer instead
            // Example: needed 2 GiB, free 1 GiB reports 2048 MB needed and 1024 MB free.
            if (needed > free)
                throw new IOException("Not enough free disk space: " + (needed >> 20) + " MB are needed, "
                                    + (free >> 20) + " MB are free.");
        }
    }
}
