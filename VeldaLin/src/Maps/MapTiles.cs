/*
 * Resolves map tile image paths and chooses bitmap decode widths from the size on screen.
 */
using System;
using System.Text.RegularExpressions;

namespace VeldaLin.Maps {
    // Only block tiles (<x>_<y>.jpg) and the ocean tile fall back to the ocean
    // image when missing; other images keep their normal handling.
    public static class MapTiles {
        public const string Folder = @"Maps\";
        public const string Ocean = @"Maps\ocean.jpg";

        public const int SmallWidth = 1024;
        public const int MediumWidth = 2048;
        public const int FullWidth = 0;

        private static readonly Regex BlockTile = new Regex(
            @"^Maps[\\/](\d+_\d+(_\d+)?|ocean)\.jpg$",
            RegexOptions.IgnoreCase);

        public static string Resolve(string path, Func<string, bool> exists) {
            // exists is called only for paths that match the pattern. A null path returns null,
            // and a missing ocean tile still resolves to itself.
            return BlockTile.IsMatch(path ?? string.Empty) && !exists(path)
                ? Ocean
                : path;
        }

        // Picks a decode width for the on-screen size. The steps follow
        // BitmapImage.DecodePixelWidth's contract: 0 is full size.
        public static int DecodeWidth(double screenPixels) {
            // Example: 1500 screen pixels decode at 2048, and anything above 2048 decodes at full
            // size.
            if (screenPixels <= SmallWidth)
                return SmallWidth;
            if (screenPixels <= MediumWidth)
                return MediumWidth;
            return FullWidth;
        }
    }
}
