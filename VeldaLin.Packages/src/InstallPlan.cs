/*
 * Collects what an install will change: the files to fetch, the paths to remove and the conflicts
 * found.
 */
namespace VeldaLin.Packages
{
    using System.Collections.Generic;
    using System.Linq;

    public sealed class InstallPlan
    {
        public PackageManifest Manifest { get; internal set; }
        public InstalledPackage Current { get; internal set; }
        public List<PackageFile> Download { get; } = new List<PackageFile>();
        public List<string> Remove { get; } = new List<string>();
        public List<string> Conflicts { get; } = new List<string>();

        public long DownloadSize
        {
            // Counts files that share a hash only once, matching the deduplication that
            // DownloadAsync applies.
            get { return Download.GroupBy(f => f.Sha256).Sum(g => g.First().DownloadSize); }
        }
    }
}
