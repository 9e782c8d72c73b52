/*
 * Uses the verified catalog for everything besides the application's own update, reporting state
 * and installing maps, geodata and plugins. Every fetch goes through CatalogSequence, which
 * persists the highest catalog sequence seen and hands it to the downloader. A content install
 * fetches a manifest, plans against the installer's record, drops conflicting files, checks disk
 * space, stages the download and then applies. Plugins take two calls, PlanAsync then
 * InstallAsync, so the caller can see conflicts and choose how to handle them. Folders without a
 * record are adopted first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VeldaLin.Packages
{
    // Remembers the newest catalog sequence number ever seen, so an older catalog served back
    // can be refused even though its signature verifies.
    internal static class CatalogSequence
    {
        /// <summary>
        /// The stored number is read as plain digits only, with no whitespace or sign. A missing,
        /// empty or unparsable file leaves it at 0.
        /// </summary>
        internal static async Task<SignedDocument> FetchAsync(string root, PackageDownloader downloader,
            SigningKey[] trusted, CancellationToken cancel)
        {
            string path = Path.Combine(root, "Packages", "catalog.sequence");
            long seen = 0;
            if (File.Exists(path))
                long.TryParse(File.ReadAllText(path), NumberStyles.None, CultureInfo.InvariantCulture, out seen);

            // The seen number goes to the downloader. Only a higher sequence is written back: with
            // 41 stored, a fetched 42 writes 42, while a fetched 41 leaves the file unchanged.
            SignedDocument signed = await downloader.FetchSignedCatalogAsync(trusted, seen, cancel).ConfigureAwait(false);
            if (signed.Catalog.Sequence > seen)
            {
                // Failing to persist the number does not fail the fetch.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, signed.Catalog.Sequence.ToString(CultureInfo.InvariantCulture));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return signed;
        }
    }

    // Checked before downloading, so that running out of room fails with a message instead of a
    // truncated file.
    internal static class DiskSpace
    {
        /// <summary>
        /// The amount needed is in bytes. The message shows megabytes by shifting right 20 bits, so
        /// 5 MB needed and 3.5 MB free reads as 5 and 3.
        /// </summary>
        internal static void Check(string root, long needed)
        {
            long free;
            // When DriveInfo refuses the root with ArgumentException, the check is skipped.
            try { free = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace; }
            catch (ArgumentException) { return; }          // nowhere sensible to check against

            // Equal amounts pass.
            if (needed > free)
                throw new IOException(string.Format(CultureInfo.InvariantCulture,
                    "Not enough free disk space: {0} MB are needed, {1} MB are free.", needed >> 20, free >> 20));
        }
    }

    /// <summary>
    /// Everything the client can fetch besides its own update: maps, geodata and plugins.
    /// Everything is driven from the signed catalog and lands through PackageInstaller.
    /// </summary>
    public sealed class ContentSetup
    {
        private readonly string _root;
        private readonly PackageDownloader _downloader;
        private readonly PackageInstaller _installer;
        private readonly SigningKey[] _trusted;

        // Far above any real artwork; a picture declared larger is not downloaded.
        private const long MaximumPictureBytes = 5 * 1024 * 1024;

        public ContentSetup(string applicationFolder, PackageDownloader downloader, params SigningKey[] trusted)
        {
            _root = Path.GetFullPath(applicationFolder);
            _downloader = downloader;
            _installer = new PackageInstaller(_root);
            _trusted = trusted;
        }

        /// <summary>The newest catalog entry for the named packages the app can actually load, in request order.</summary>
        public async Task<List<CatalogEntry>> FindAsync(IEnumerable<string> ids,
            IReadOnlyDictionary<string, string[]> environment, CancellationToken cancel = default)
        {
            // Ids without a compatible stable entry are dropped, so the list can be shorter than
            // the request.
            Catalog catalog = await FetchCatalogAsync(cancel).ConfigureAwait(false);
            return ids.Select(id => catalog.NewestCompatible(id, environment, "stable"))
                .Where(entry => entry != null).ToList();
        }

        /// <summary>
        /// The version currently in the folder, or null — a recorded '0.0.0' is not a real
        /// version to update from.
        /// </summary>
        public string InstalledVersion(string id)
        {
            string version = _installer.LoadState().Find(id)?.Version;
            return version == InstalledPackage.UnknownVersion ? null : version;
        }

        /// <summary>
        /// The state of the required content: missing, unmanaged, up to date or with an update
        /// available. Content on disk without a record is adopted from the signed manifests.
        /// </summary>
        public Task<List<ContentState>> CheckContentAsync(IReadOnlyDictionary<string, string[]> environment,
            CancellationToken cancel = default)
            => Task.Run(async () =>
            {
                _installer.Recover();

                Catalog catalog = await FetchCatalogAsync(cancel).ConfigureAwait(false);
                // Presence is judged from the files on disk. Only present content goes on to the
                // record lookup and version comparison.
                List<string> missing = RequiredContent.Missing(_root);

                var states = new List<ContentState>();
                foreach (string id in new[] { RequiredContent.Maps, RequiredContent.Geodata })
                {
                    CatalogEntry latest = catalog.NewestCompatible(id, environment, "stable");
                    var state = new ContentState { Id = id, Latest = latest };
                    states.Add(state);

                    // Missing content is Unavailable when the catalog has nothing to offer, and
                    // NotInstalled otherwise.
                    if (missing.Contains(id))
                        state.Status = latest == null ? ContentStatus.Unavailable : ContentStatus.NotInstalled;
                    else
                    {
                        // Content that is present but unrecorded is adopted here. If adoption
                        // matches nothing, the record is null and the status becomes Unrecognized,
                        // unless latest is also null.
                        InstalledPackage record = _installer.LoadState().Find(id) ?? await AdoptAsync(catalog, id, cancel).ConfigureAwait(false);
                        state.InstalledVersion = record?.Version == InstalledPackage.UnknownVersion ? null : record?.Version;
                        // Unavailable takes precedence over everything, then Unrecognized. For
                        // example, installed 1.2.0 with latest 1.3.0 gives UpdateAvailable, and
                        // latest 1.2.0 gives UpToDate.
                        state.Status = latest == null ? ContentStatus.Unavailable
                            : state.InstalledVersion == null ? ContentStatus.Unrecognized
                            : SemanticVersion.Parse(latest.Version).CompareTo(SemanticVersion.Parse(state.InstalledVersion)) > 0 ? ContentStatus.UpdateAvailable
                            : ContentStatus.UpToDate;
                    }
                }
                return states;
            }, cancel);

        // Compared against the disk: if the folder matches one signed version, that version is
        // registered as the installed one. If it matches nothing, nothing is recorded.
        private async Task<InstalledPackage> AdoptAsync(Catalog catalog, string id, CancellationToken cancel)
        {
            // Every catalog entry under this id is considered, whatever its channel or type.
            var published = new List<PackageManifest>();
            foreach (CatalogEntry entry in catalog.Packages.Where(p => p.Id == id))
                published.Add(await _downloader.FetchManifestAsync(entry, cancel).ConfigureAwait(false));

            InstalledPackage adopted = _installer.Examine(published).Package;
            if (adopted != null) _installer.Register(adopted);
            return adopted;
        }

        private async Task<Catalog> FetchCatalogAsync(CancellationToken cancel)
        {
            SignedDocument signed = await CatalogSequence.FetchAsync(_root, _downloader, _trusted, cancel).ConfigureAwait(false);
            return signed.Catalog;
        }

        /// <summary>
        /// Downloads and replaces one piece of content.
        /// </summary>
        public Task InstallAsync(CatalogEntry entry, IProgress<DownloadProgress> progress = null,
            Action applying = null, CancellationToken cancel = default)
            => Task.Run(async () =>
            {
                _installer.Recover();    // an install that crashed mid-swap comes back first

                PackageManifest manifest = await _downloader.FetchManifestAsync(entry, cancel).ConfigureAwait(false);
                InstallPlan plan = _installer.Plan(manifest);

                // Content has no conflict choice: conflicting files are kept and left out of the
                // download.
                var keep = new HashSet<string>(plan.Conflicts, StringComparer.OrdinalIgnoreCase);
                // Conflict paths match case-insensitively, so a file whose path differs only in
                // case is still excluded.
                var files = plan.Download.Where(f => !keep.Contains(f.Path)).ToList();

                string staging = _installer.StagingFolder(manifest);
                // Counts only files not yet staged. Unlike the application's check, existing files
                // on disk are not added.
                CheckFreeSpace(files, staging);

                // Allows eight parallel downloads here, where the other downloads allow four.
                await _downloader.DownloadPackageAsync(manifest, files, staging, progress, maximumParallel: 8, cancel: cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();

                // Tells the caller the folder is about to change.
                applying?.Invoke();
                // Keep leaves conflicting files on disk as they are, matching the files left out
                // of the download.
                _installer.Apply(plan, ConflictChoice.Keep);
            }, cancel);

        private void CheckFreeSpace(IEnumerable<PackageFile> files, string staging)
            => DiskSpace.Check(_root, files.Where(f => !File.Exists(PackageDownloader.StagedPath(staging, f))).Sum(f => f.Size));

        #region Plugins

        public async Task<List<PluginOffer>> FindPluginsAsync(IReadOnlyDictionary<string, string[]> environment,
            CancellationToken cancel = default)
        {
            Catalog catalog = await FetchCatalogAsync(cancel).ConfigureAwait(false);

            // 'stable' only, the same rule as the application's own updates; blocked versions
            // are left out.
            return catalog.Packages
                .Where(p => p.Type == "plugin" && p.Channel == "stable" && catalog.FindBlock(p.Id, p.Version) == null)
                .GroupBy(p => p.Id)
                .Select(group =>
                {
                    // Sorted newest first by semantic version, so versions[0] is the newest
                    // stable, unblocked release even when it is not compatible.
                    var versions = group.OrderByDescending(p => SemanticVersion.Parse(p.Version)).ToList();

                    // The version to install is the newest one this app can load; when nothing is
                    // compatible yet, the newest one is still offered, marked as not compatible.
                    CatalogEntry compatible = catalog.NewestCompatible(group.Key, environment, "stable");
                    // Compatible is false when no stable version can be loaded, and PlanAsync
                    // refuses such an offer.
                    return new PluginOffer { Entry = compatible ?? versions[0], Compatible = compatible != null, Versions = versions };
                })
                .OrderBy(o => o.Entry.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The pictures a plugin ships, downloaded into the package cache as its manifest names
        /// them. A picture that is missing or over its limit is left out.
        /// </summary>
        public Task<PluginPictures> FetchPicturesAsync(PluginOffer offer, bool artwork = true, CancellationToken cancel = default)
            => Task.Run(async () =>
            {
                PackageManifest manifest = await _downloader.FetchManifestAsync(offer.Entry, cancel).ConfigureAwait(false);
                // Manifest paths carry the plugin's install prefix, so a relative name from
                // plugin.json is looked up under it.
                string prefix = PackagePaths.InstallPrefix("plugin", manifest.Id, manifest.Version);
                string cache = Path.Combine(_root, "Packages", "cache");

                // Returns null when the manifest does not list the file or declares it larger than
                // MaximumPictureBytes. Otherwise it downloads that single file into the cache and
                // returns where it was stored.
                async Task<string> picture(string relative)
                {
                    PackageFile file = manifest.Files.FirstOrDefault(f => string.Equals(f.Path, prefix + relative, StringComparison.OrdinalIgnoreCase));
                    if (file == null || file.Size > MaximumPictureBytes) return null;

                    await _downloader.DownloadAsync(new[] { file }, cache, maximumParallel: 1, cancel: cancel).ConfigureAwait(false);
                    return PackageDownloader.StagedPath(cache, file);
                }

                // plugin.json is fetched the same way. Without it, neither picture name is known.
                string manifestPath = await picture("plugin.json").ConfigureAwait(false);
                if (manifestPath == null) return new PluginPictures();

                // Both picture names come from plugin.json. When artwork is false, only the icon
                // is downloaded.
                var json = JObject.Parse(File.ReadAllText(manifestPath));
                return new PluginPictures
                {
                    Icon = await picture((string)json["icon"]).ConfigureAwait(false),
                    Artwork = artwork ? await picture((string)json["artwork"]).ConfigureAwait(false) : null
                };
            }, cancel);

        /// <summary>
        /// What installing this version would change. A plugin without a record is first adopted
        /// from the manifests of its published versions.
        /// </summary>
        public Task<InstallPlan> PlanAsync(PluginOffer offer, CancellationToken cancel = default)
            => Task.Run(async () =>
            {
                // Checked first, so an incompatible offer fails before any recovery or network
                // work.
                if (!offer.Compatible)
                    throw new InvalidOperationException(offer.Entry.Title + " needs a newer application.");

                _installer.Recover();    // an install that crashed mid-swap comes back first

                PackageManifest manifest = await _downloader.FetchManifestAsync(offer.Entry, cancel).ConfigureAwait(false);

                // Adopting what is on disk is what lets the plan remove what this version does not need.
                if (_installer.LoadState().Find(manifest.Id) == null)
                {
                    // The offered manifest comes first, followed by every other version in the
                    // offer.
                    var published = new List<PackageManifest> { manifest };
                    foreach (CatalogEntry old in offer.Versions.Where(v => v.Version != manifest.Version))
                        published.Add(await _downloader.FetchManifestAsync(old, cancel).ConfigureAwait(false));

                    AdoptionResult adopted = _installer.Examine(published);
                    if (adopted.Package != null) _installer.Register(adopted.Package);
                }

                // Planned only after any adoption, so the plan is measured against the record just
                // registered.
                return _installer.Plan(manifest);
            }, cancel);

        public Task InstallAsync(InstallPlan plan, ConflictChoice conflicts, IProgress<DownloadProgress> progress = null,
            CancellationToken cancel = default)
        {
            // Cancel stops the install only when there are conflicts. It then returns a completed
            // task without downloading anything.
            if (plan.Conflicts.Count > 0 && conflicts == ConflictChoice.Cancel)
                return Task.CompletedTask;

            return Task.Run(async () =>
            {
                // Only Keep drops conflicting files from the download. Overwrite downloads them so
                // they can replace what is on disk.
                var keep = new HashSet<string>(conflicts == ConflictChoice.Keep ? plan.Conflicts : new List<string>(), StringComparer.OrdinalIgnoreCase);
                var files = plan.Download.Where(f => !keep.Contains(f.Path)).ToList();

                string staging = _installer.StagingFolder(plan.Manifest);
                CheckFreeSpace(files, staging);

                await _downloader.DownloadPackageAsync(plan.Manifest, files, staging, progress, maximumParallel: 4, cancel: cancel).ConfigureAwait(false);
                cancel.ThrowIfCancellationRequested();

                // A false result from Apply is turned into an exception for the caller.
                if (!_installer.Apply(plan, conflicts))
                    throw new InvalidOperationException("Files changed while downloading. Nothing was installed; try again.");
            }, cancel);
        }

        #endregion
    }
}
