using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VeldaLin.Packages
{
    /// <summary>
    /// What the application needs that it does not ship: the terrain tiles and the collision data.
    /// </summary>
    public static class RequiredContent
    {
        // The ids the optional content is offered under in the signed catalog.
        public const string Maps = "maps-h5";
        public const string Geodata = "geodata-h5";

        /// <summary>Which of <see cref="Maps"/> and <see cref="Geodata"/> are not installed. Presence only:
        /// content is never version-checked here.</summary>
        public static List<string> Missing(string applicationFolder)
        {
            var result = new List<string>();
            // Only names like 12_34.jpg or 12_34_5.jpg count as tiles; other jpg files do not.
            if (!Has(Path.Combine(applicationFolder, "Maps"), "*.jpg",
                     name => Tile.IsMatch(name))) result.Add(Maps);
            // The "*.l2*" pattern only narrows the listing; the filter keeps exactly .l2sg and
            // .l2j.
            if (!Has(Path.Combine(applicationFolder, "Geodata"), "*.l2*",
                     name => name.EndsWith(".l2sg", StringComparison.OrdinalIgnoreCase)
                          || name.EndsWith(".l2j", StringComparison.OrdinalIgnoreCase))) result.Add(Geodata);
            return result;
        }

        // Whether the folder holds at least one file matching the pattern that the filter accepts.
        private static bool Has(string folder, string pattern, Func<string, bool> accept)
        {
            // A missing folder counts as missing content, not an error.
            return Directory.Exists(folder)
                && Directory.EnumerateFiles(folder, pattern).Any(f => accept(Path.GetFileName(f)));
        }

        private static readonly Regex Tile = new Regex(@"\A\d+_\d+(_\d+)?\.jpg\z", RegexOptions.IgnoreCase);
    }
}
