/*
 * Holds a package catalog: its entries, each with version requirements on other components, and a
 * block list of id and version-range pairs. NewestCompatible keeps entries with the given id on
 * the stable or requested channel. It then drops any entry that FindBlock matches or whose
 * requirements IsCompatible rejects, orders the rest by parsed semantic version and returns the
 * highest, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VeldaLin.Packages
{
    public sealed class CatalogEntry
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// NewestCompatible admits stable entries whatever channel is requested.
        /// </summary>
        public string Channel { get; set; } = "stable";
        public string Title { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        /// <summary>
        /// An empty map passes IsCompatible, since All over no requirements yields true.
        /// </summary>
        public Dictionary<string, string> Requires { get; set; } = new Dictionary<string, string>();
        public List<string> Permissions { get; set; } = new List<string>();
        public PackageArtwork Artwork { get; set; }
        public PackageChangelog Changelog { get; set; }
        public string Manifest { get; set; }
        public string ManifestSha256 { get; set; }
        public long Size { get; set; }
        public long DownloadSize { get; set; }
    }

    public sealed class BlockedPackage
    {
        public string Id { get; set; }
        /// <summary>
        /// A range string, parsed again on every FindBlock call.
        /// </summary>
        public string Versions { get; set; }
        public string Reason { get; set; }
    }

    public sealed class Catalog
    {
        public const int CurrentSchema = 1;
        public int Schema { get; set; } = CurrentSchema;
        public long Sequence { get; set; }
        public string GeneratedAt { get; set; }
        public List<CatalogEntry> Packages { get; set; } = new List<CatalogEntry>();
        public List<BlockedPackage> Blocked { get; set; } = new List<BlockedPackage>();

        /// <summary>
        /// The id comparison is ordinal and case-sensitive, and the first matching block is
        /// returned, or null.
        /// </summary>
        public BlockedPackage FindBlock(string id, string version)
        {
            var parsed = SemanticVersion.Parse(version);
            return Blocked.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.Ordinal)
                && VersionRange.Parse(b.Versions).Contains(parsed));
        }

        // The newest compatible entry wins. `environment` maps component ids to
        // the versions installed.
        public CatalogEntry NewestCompatible(string id, IReadOnlyDictionary<string, string[]> environment, string channel = "stable")
        {
            // Asking for "beta" admits stable and beta entries, while the default admits only
            // stable ones.
            return Packages
                .Where(p => p.Id == id && (p.Channel == "stable" || p.Channel == channel))
                .Where(p => FindBlock(p.Id, p.Version) == null && IsCompatible(p.Requires, environment))
                .OrderByDescending(p => SemanticVersion.Parse(p.Version))
                .FirstOrDefault();
        }

        public static bool IsCompatible(IDictionary<string, string> requires, IReadOnlyDictionary<string, string[]> environment)
        {
            if (requires == null) return true;
            return requires.All(requirement =>
            {
                // A component missing from the environment fails the whole requirement set.
                // Otherwise one installed version inside the range is enough.
                if (!environment.TryGetValue(requirement.Key, out var candidates)) return false;
                var range = VersionRange.Parse(requirement.Value);
                return candidates.Any(v => range.Contains(SemanticVersion.Parse(v)));
            });
        }
    }
}
