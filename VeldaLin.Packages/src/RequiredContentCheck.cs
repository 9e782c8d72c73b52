/*
 * Decides which required content a folder lacks by looking at its files, not at any record. Maps
 * count as present when the Maps folder holds a tile-named .jpg. Geodata counts as present when
 * the Geodata folder holds a .l2sg or .l2j file. ContentState carries the per-item result that
 * ContentSetup builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VeldaLin.Packages {
    // The content the client needs before it can draw anything: maps and geodata.
    public static class RequiredContent
    {
        public const string Maps = "maps-h5";
        public const string Geodata = "geodata-h5";

        // Maps arrive as tiles; geodata counts in either of its two formats.
        private static readonly Regex Tile = new Regex(@"^\d+_\d+(_\d+)?\.jpg\z", RegexOptions.IgnoreCase);

        /// <summary>What is absent. Empty means nothing is missing.</summary>
        public static List<string> Missing(string applicationFolder)
        {
            var missing = new List<string>();

            // A tile name is digits, an underscore and digits, with an optional third number. For
            // example, 20_18.jpg and 20_18_3.jpg count, but 20_18a.jpg does not.
            if (!Has(Path.Combine(applicationFolder, "Maps"), "*.jpg", name => Tile.IsMatch(name)))
                missing.Add(Maps);

            // The *.l2* pattern narrows the listing, and the predicate then keeps only the two
            // accepted extensions.
            if (!Has(Path.Combine(applicationFolder, "Geodata"), "*.l2*",
                name => name.EndsWith(".l2sg", StringComparison.OrdinalIgnoreCase)
                     || name.EndsWith(".l2j", StringComparison.OrdinalIgnoreCase)))
                missing.Add(Geodata);

            return missing;
        }

        /// <summary>
        /// A missing folder counts as empty, and one matching file is enough.
        /// </summary>
        private static bool Has(string folder, string pattern, Func<string, bool> accept)
            => Directory.Exists(folder) && Directory.EnumerateFiles(folder, pattern)
                .Any(f => accept(Path.GetFileName(f)));
    }

    public sealed class ContentState
    {
        public string Id { get; set; }
        public ContentStatus Status { get; set; }
        public string InstalledVersion { get; set; }
        /// <summary>
        /// Null when the catalog offers nothing compatible.
        /// </summary>
        public CatalogEntry Latest { get; set; }
    }
} 
