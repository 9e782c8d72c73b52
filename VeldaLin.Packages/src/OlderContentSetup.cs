using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VeldaLin.Packages
{
    /// <summary>
    /// The optional content: terrain tiles for the map, collision data for pathfinding, and add-ons. All are
    /// packages inside the application's signed catalog; the application ships without them.
    /// </summary>
    public sealed class ContentSetup
    {
        private readonly string _root;
        private readonly PackageDownloader _downloader;
        private readonly PackageInstaller _installer;
        private readonly SigningKey[] _trusted;

        public ContentSetup(string applicationFolder, PackageDownloader downloader, params SigningKey[] trusted)
        {
            _root = Path.GetFullPath(applicationFolder);
            _downloader = downloader;
            _installer = new PackageInstaller(_root);
            _trusted = trusted;
        }

        /// <summary>The newest stable release compatible with this environment for every wanted id; ids the
        /// feed has none for are left out.</summary>
        public async Task<List<CatalogEntry>> FindAsync(IEnumerable<string> ids,
                                                        IReadOnlyDictionary<string, string[]> environment,
                                                        CancellationToken cancel = default)
        {
            Catalog catalog = await FetchCatalogAsync(cancel).ConfigureAwait(false);
            // Keeps the order of the ids, dropping any with no compatible stable release.
            return ids.Select(id => catalog.NewestCompatible(id, environment, "stable")).Where(entry => entry != null)
                      .ToList();
        }

        /// <summary>The version that is installed now, or null; <c>0.0.0</c> is the adoption placeholder.</summary>
        public string InstalledVersion(string id)
        {
            string version = _installer.LoadState().Find(id)?.Version;
            // 0.0.0 means a record exists but no version was identified, so callers see it as not
            // installed.
            return version == "0.0.0" ? null : version;
        }

        private async Task<Catalog> FetchCatalogAsync(CancellationToken cancel)
        {
            return (await CatalogSequence.FetchAsync(_root, _downloader, _trusted, cancel).ConfigureAwait(false))
                .Catalog;
        }

        /// <summary>
        /// Downloads and verifies the package in the background, then calls <paramref name="applying"/> and
        /// installs it, keeping any conflicting file as it is.
        /// </summary>
        public Task InstallAsync(CatalogEntry entry, IProgress<DownloadProgress> progress = null,
                                 Action applying = null, CancellationToken cancel = default)
        {
            return Task.Run(async () =>
            {
                // Recovery before planning, so the plan is made against a settled installation.
                _installer.Recover();
                PackageManifest manifest = await _downloader.FetchManifestAsync(entry, cancel).ConfigureAwait(false);
                InstallPlan plan = _installer.Plan(manifest);

                // Conflicting files are kept as they are, so they are neither downloaded nor
                // staged.
                var keep = new HashSet<string>(plan.Conflicts, StringComparer.OrdinalIgnoreCase);
                var download = plan.Download.Where(f => !keep.Contains(f.Path)).ToList();
                string staging = _installer.StagingFolder(manifest);
                CheckFreeSpace(download, staging);

                // Eight parallel transfers here, against four for the application update and four
                // for add-ons.
                await _downloader.DownloadAsync(download, staging, progress, 8, cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();

                // Called after every file is staged, just before files on disk change.
                applying?.Invoke();
                _installer.Apply(plan, ConflictChoice.Keep);
            }, cancel);
        }

        // A terrain package weighs a gigabyte or more, and running out of room halfway through the download
        // is the worst moment to learn it.
        private void CheckFreeSpace(IEnumerable<PackageFile> files, string staging)
        {
            // Files already staged by an earlier attempt are assumed complete and not counted.
            long needed = files.Where(f => !File.Exists(PackageDownloader.StagedPath(staging, f))).Sum(f => f.Size);
            DiskSpace.Check(_root, needed);
        }

        // ----- pictures and add-ons ------------------------------------------------

        /// <summary>
        /// The stable add-ons the catalog offers that no signed block already provides, one offer per id.
        /// </summary>
        public async Task<List<PluginOffer>> FindPluginsAsync(IReadOnlyDictionary<string, string[]> environment,
                                                              CancellationToken cancel = default)
        {
            Catalog catalog = await FetchCatalogAsync(cancel).ConfigureAwait(false);
            return catalog.Packages
                .Where(p => p.Type == "plugin" && p.Channel == "stable" && catalog.FindBlock(p.Id, p.Version) == null)
                .GroupBy(p => p.Id)
                .Select(group =>
                {
                    // Newest first: the first one compatible is what the button installs.
                    var versions = group.OrderByDescending(p => SemanticVersion.Parse(p.Version)).ToList();
                    CatalogEntry best = catalog.NewestCompatible(group.Key, environment, "stable");
                    // With no compatible version, the newest is still shown, marked incompatible
                    // so it cannot be planned.
                    return new PluginOffer { Entry = best ?? versions[0], Compatible = best != null, Versions = versions };
                })
                .OrderBy(o => o.Entry.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// 5 &lt;&lt; 20 is 5,242,880 bytes, 5 MiB.
        /// </summary>
        private const long MaximumPictureBytes = 5 << 20;

        /// <summary>
        /// Downloads the add-on's plugin.json into the cache and, through the names it gives, its icon and
        /// optionally its artwork. A file the manifest does not list or that is too large is skipped.
        /// </summary>
        public Task<PluginPictures> FetchPicturesAsync(PluginOffer offer, bool artwork = true,
                                                       CancellationToken cancel = default)
        {
            return Task.Run(async () =>
            {
                PackageManifest manifest = await _downloader.FetchManifestAsync(offer.Entry, cancel)
                                                            .ConfigureAwait(false);
                // Pictures are looked up under the add-on's install prefix, so plugin.json names
                // paths relative to it.
                string prefix = PackagePaths.InstallPrefix("plugin", manifest.Id, manifest.Version);
                string cache = Path.Combine(_root, "Packages", "cache");

                async Task<string> Fetch(string relative)
                {
                    PackageFile file = manifest.Files.FirstOrDefault(f =>
                        string.Equals(f.Path, prefix + relative, StringComparison.OrdinalIgnoreCase));
                    // A missing key gives a null name, which matches no file, so that picture is
                    // just null.
                    if (file == null || file.Size > MaximumPictureBytes) return null;
                    await _downloader.DownloadAsync(new[] { file }, cache, null, 1, cancel).ConfigureAwait(false);
                    return PackageDownloader.StagedPath(cache, file);
                }

                string description = await Fetch("plugin.json").ConfigureAwait(false);
                // Without a listed description there is nothing to name the icon or artwork.
                if (description == null) return new PluginPictures();
                var json = JObject.Parse(File.ReadAllText(description));
                return new PluginPictures
                {
                    Icon = await Fetch((string)json["icon"]).ConfigureAwait(false),
                    Artwork = artwork ? await Fetch((string)json["artwork"]).ConfigureAwait(false) : null
                };
            }, cancel);
        }

        /// <summary>
        /// Fetches the offered version's manifest and plans its installation. When nothing is recorded for the
        /// add-on yet, whatever published version of it is already on disk is adopted first.
        /// </summary>
        public Task<InstallPlan> PlanAsync(PluginOffer offer, CancellationToken cancel = default)
        {
            return Task.Run(async () =>
            {
                // Refused before any request, matching the offer's Compatible flag from
                // FindPluginsAsync.
                if (!offer.Compatible)
                    throw new InvalidOperationException(offer.Entry.Title + " needs a newer application.");
                _installer.Recover();
                PackageManifest manifest = await _downloader.FetchManifestAsync(offer.Entry, cancel)
                                                            .ConfigureAwait(false);
                // Adoption only when nothing is recorded; an existing record is never re-examined
                // here.
                if (_installer.LoadState().Find(manifest.Id) == null)
                {
                    var published = new List<PackageManifest> { manifest };
                    // The offered manifest is already fetched, so its version is skipped when
                    // asking for the others.
                    foreach (CatalogEntry entry in offer.Versions.Where(v => v.Version != manifest.Version))
                        published.Add(await _downloader.FetchManifestAsync(entry, cancel).ConfigureAwait(false));
                    AdoptionResult adoption = _installer.Examine(published);
                    if (adoption.Package != null) _installer.Register(adoption.Package);
                }
                return _installer.Plan(manifest);
            }, cancel);
        }

        /// <summary>Downloads what the plan needs and installs it, keeping or overwriting conflicting files as
        /// chosen; declining the conflicts stages nothing.</summary>
        public Task InstallAsync(InstallPlan plan, ConflictChoice conflicts, IProgress<DownloadProgress> progress = null,
                                 CancellationToken cancel = default)
        {
            // Cancel with conflicts returns at once; with no conflicts the choice does not matter
            // and installation proceeds.
            if (plan.Conflicts.Count > 0 && conflicts == ConflictChoice.Cancel) return Task.CompletedTask;
            return Task.Run(async () =>
            {
                // Overwrite downloads the conflicting files too; Keep leaves them out.
                var keep = new HashSet<string>(conflicts == ConflictChoice.Keep ? plan.Conflicts
                                                                               : new List<string>(),
                                               StringComparer.OrdinalIgnoreCase);
                var download = plan.Download.Where(f => !keep.Contains(f.Path)).ToList();
                string staging = _installer.StagingFolder(plan.Manifest);
                CheckFreeSpace(download, staging);
                await _downloader.DownloadAsync(download, staging, progress, 4, cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();
                // A false return means the files on disk no longer match the plan; nothing was
                // applied.
                if (!_installer.Apply(plan, conflicts))
                    throw new InvalidOperationException("Files changed while downloading. Nothing was installed; "
                                                      + "try again.");
            }, cancel);
        }
    }
}
