/*
 * Records what is installed: each package lists its files with size and hash and may point to the
 * install it replaced, together with a backup. The state holds the package list and a transaction
 * value.
 */
namespace VeldaLin.Packages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class InstalledFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class PreviousInstall
    {
        public InstalledPackage Package { get; set; }
        public string Backup { get; set; }
    }

    public sealed class InstalledPackage
    {
        public const string UnknownVersion = "0.0.0";

        public string Id { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public List<InstalledFile> Files { get; set; } = new List<InstalledFile>();
        public PreviousInstall Previous { get; set; }

        /// <summary>
        /// Copies the path, size and hash of every manifest file; a given version overrides the
        /// manifest's version.
        /// </summary>
        public static InstalledPackage From(PackageManifest manifest, string version = null)
        {
            return new InstalledPackage
            {
                Id = manifest.Id,
                Type = manifest.Type,
                Version = version ?? manifest.Version,
                Files = manifest.Files.Select(f => new InstalledFile
                {
                    Path = f.Path,
                    Size = f.Size,
                    Sha256 = f.Sha256,
                }).ToList(),
            };
        }
    }

    public sealed class InstalledState
    {
        public List<InstalledPackage> Packages { get; set; } = new List<InstalledPackage>();
        public string Transaction { get; set; }

        public InstalledPackage Find(string id)
        {
            // Returns the first package whose id is equal under case-sensitive ordinal comparison,
            // or null when none is.
            return Packages.FirstOrDefault(p => p.Id == id);
        }
    }
}
