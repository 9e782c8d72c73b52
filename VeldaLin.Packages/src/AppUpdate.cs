/*
 * Drives the application's own update in three stages linked by one pending record under Packages.
 * CheckAsync verifies the catalog, compares its newest compatible 'app' entry with the running
 * version and builds an install plan. DownloadAsync stages the planned files and only then writes
 * the pending record, holding the signed manifest and catalog bytes. ApplyPending runs between
 * launches: it reads that record back, verifies the bytes again, and then applies the plan or
 * performs a requested rollback. RequestRollback writes the same kind of record with no catalog.
 * ApplyPending reports failures as an AppUpdateResult instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VeldaLin.Packages {

    /// <summary>
    /// Returned by CheckAsync and passed unchanged to DownloadAsync. Its setters are internal, so
    /// only this assembly fills it in.
    /// </summary>
    public sealed class AppUpdateOffer
    {
        public string Version { get; internal set; }
        public CatalogEntry Entry { get; internal set; }
        public PackageManifest Manifest { get; internal set; }
        public InstallPlan Plan { get; internal set; }

        // What downloading will actually cost, as the plan counts it.
        public long DownloadSize { get; internal set; }

        /// <summary>
        /// True when any file the plan downloads is one of the two hook DLLs. IsHook compares the
        /// names case-insensitively.
        /// </summary>
        public bool HookChanged { get; internal set; }

        // Kept exactly as signed, so the pending update can be verified again when it is applied:
        // the manifest names every file, the catalog proves the manifest should be believed.
        internal byte[] ManifestBytes { get; set; }
        internal byte[] CatalogBytes { get; set; }
    }

    // Written to disk while an update or rollback waits to be applied. The bytes are what was
    // signed, kept exactly: re-serialising a signed document can change it, and the signature
    // would then refuse to verify.
    public sealed class PendingUpdate
    {
        /// <summary>
        /// Stored as its name instead of a number. ReadPending still refuses a value that
        /// PendingKind does not define.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PendingKind Kind { get; set; }

        public string Version { get; set; }
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Copied from the catalog entry at download time. Verify requires the signed catalog to
        /// list an entry with this digest, this version, this id and type 'app'.
        /// </summary>
        public string ManifestSha256 { get; set; }

        public byte[] Manifest { get; set; }

        // A rollback has no catalog — it names a version already installed here.
        public byte[] Catalog { get; set; }
    }

    /// <summary>
    /// Failed leaves Success false. Version is null when no pending record could be read.
    /// </summary>
    public sealed class AppUpdateResult
    {
        public bool Success { get; internal set; }
        public string Version { get; internal set; }
        public string Error { get; internal set; }
    }

    /// <summary>
    /// The client's half of updating: deciding whether a new version exists, staging it, and
    /// applying or rolling it back between runs.
    /// </summary>
    public sealed class AppUpdate
    {
        /// <summary>Well known: it is how the protocol knows the difference between the application and a plugin.</summary>
        public const string PackageId = "veldalin";

        /// <summary>
        /// Kept in absolute form, so the pending path, staging and the legacy deletions do not
        /// depend on the current directory.
        /// </summary>
        private readonly string _root;
        private readonly PackageDownloader _downloader;
        private readonly PackageInstaller _installer;
        /// <summary>
        /// The catalog signature is checked against these keys both when the catalog is fetched and
        /// when a pending update is verified again.
        /// </summary>
        private readonly SigningKey[] _trusted;

        public AppUpdate(string applicationFolder, PackageDownloader downloader, params SigningKey[] trusted)
        {
            _root = Path.GetFullPath(applicationFolder);
            _downloader = downloader;
            _installer = new PackageInstaller(_root);
            _trusted = trusted;
        }

        /// <summary>
        /// Updates and rollbacks are both recorded at this same path.
        /// </summary>
        private string PendingPath => Path.Combine(_root, "Packages", "pending-update.json");

        #region Checking

        /// <summary>
        /// Is there something newer to download? Null when not.
        /// </summary>
        public Task<AppUpdateOffer> CheckAsync(string localVersion, IReadOnlyDictionary<string, string[]> environment,
            CancellationToken cancel = default) => Task.Run(async () =>
        {
            // This is the running version. An offer is made only when the catalog entry compares
            // strictly greater.
            var local = SemanticVersion.Parse(localVersion);

            // Before asking about updates: an install that crashed is recovered first.
            _installer.Recover();

            // The fetch goes through CatalogSequence, which also persists the highest sequence
            // number it has seen.
            var signed = await CatalogSequence.FetchAsync(_root, _downloader, _trusted, cancel).ConfigureAwait(false);
            // Only the 'stable' channel is considered.
            CatalogEntry entry = signed.Catalog.NewestCompatible(PackageId, environment, "stable");
            // Returns null in three cases: nothing compatible exists, the newest entry under this
            // id is not of type 'app', or it is not newer. For example, with local 2.1.0, a
            // catalog entry of 2.1.0 gives null and 2.2.0 gives an offer.
            if (entry == null || entry.Type != "app" || SemanticVersion.Parse(entry.Version).CompareTo(local) <= 0)
                return null;

            // The raw bytes are kept for the pending record. ReadManifest turns them into the
            // manifest for this entry.
            byte[] manifestBytes = await _downloader.FetchManifestBytesAsync(entry, cancel).ConfigureAwait(false);
            var manifest = PackageDownloader.ReadManifest(entry, manifestBytes);

            // The installed record must describe what is here before it is compared.
            await AdoptAsync(signed.Catalog, local, cancel).ConfigureAwait(false);

            // Planned after adoption, so the downloads reflect whatever record AdoptAsync may have
            // just written.
            InstallPlan plan = _installer.Plan(manifest);
            return new AppUpdateOffer
            {
                Version = entry.Version,
                Entry = entry,
                Manifest = manifest,
                Plan = plan,
                DownloadSize = plan.DownloadSize,
                HookChanged = plan.Download.Any(f => IsHook(f.Path)),
                ManifestBytes = manifestBytes,
                CatalogBytes = signed.Bytes
            };
        }, cancel);

        /// <summary>
        /// Rebuilds the application's installed record when it is missing or disagrees with the
        /// running version. It fetches the manifest of every 'app' version in the catalog and lets
        /// Examine match them against the folder. The old record is unregistered before any match
        /// is registered, so when nothing matches, no record remains.
        /// </summary>
        private async Task AdoptAsync(Catalog catalog, SemanticVersion local, CancellationToken cancel)
        {
            InstalledPackage record = _installer.LoadState().Find(PackageId);
            if (record != null)
            {
                // A recorded 0.0.0 is kept as it is, and so is a record that agrees with the
                // running application: adopting it anyway would mean downloading everything again.
                if (record.Version == InstalledPackage.UnknownVersion || SemanticVersion.Parse(record.Version).Equals(local))
                    return;
            }

            var published = new List<PackageManifest>();
            foreach (CatalogEntry old in catalog.Packages.Where(p => p.Id == PackageId && p.Type == "app"))
                published.Add(await _downloader.FetchManifestAsync(old, cancel).ConfigureAwait(false));

            AdoptionResult result = _installer.Examine(published);
            // Unregistered even when Examine found nothing, so a record that contradicts the
            // running version is not kept.
            if (record != null)
                _installer.Unregister(PackageId);
            if (result.Package != null)
                _installer.Register(result.Package);
        }

        // The hook is the one file that matters most: it is injected into running games, and the
        // old copy stays in use by them until they exit.
        private static bool IsHook(string path)
            => path.Equals("VeldaLin.Hook-x86.dll", StringComparison.OrdinalIgnoreCase)
            || path.Equals("VeldaLin.Hook-x64.dll", StringComparison.OrdinalIgnoreCase);

        #endregion

        #region Downloading and pending

        /// <summary>
        /// Downloads the new application into the staging folder and records it as pending.
        /// Nothing in the application folder is touched.
        /// </summary>
        public Task DownloadAsync(AppUpdateOffer offer, IProgress<DownloadProgress> progress = null,
            CancellationToken cancel = default)
            => Task.Run(async () =>
            {
                // A pending update is recorded only once its files are complete.
                DeletePendingFile();

                string staging = _installer.StagingFolder(offer.Manifest);
                // Checked before any bytes arrive. If DiskSpace throws here, the task ends before
                // a pending record exists.
                CheckFreeSpace(offer.Plan, staging);

                // Downloads the plan's Download files into staging, at most four at a time.
                await _downloader.DownloadPackageAsync(offer.Manifest, offer.Plan.Download, staging,
                    progress, maximumParallel: 4, cancel: cancel).ConfigureAwait(false);

                // Catches a cancellation that arrived just as the download finished, before the
                // pending record is saved.
                cancel.ThrowIfCancellationRequested();

                // Saved last. It holds the signed bytes from the offer, so ApplyPending can verify
                // them without the network.
                PackageInstaller.Save(PendingPath, new PendingUpdate
                {
                    Kind = PendingKind.Update,
                    Version = offer.Version,
                    CreatedUtc = DateTime.UtcNow,
                    ManifestSha256 = offer.Entry.ManifestSha256,
                    Manifest = offer.ManifestBytes,
                    Catalog = offer.CatalogBytes
                });
            }, cancel);

        // What is still to download, plus the existing files that are replaced or removed.
        private void CheckFreeSpace(InstallPlan plan, string staging)
        {
            // Files already staged are not counted again, so a resumed download needs less room.
            // Existing files that will be replaced or removed are added at their current size. For
            // example, 30 MB still to fetch plus 12 MB of files being replaced requires 42 MB.
            long downloading = plan.Download.Where(f => !File.Exists(PackageDownloader.StagedPath(staging, f))).Sum(f => f.Size);
            // Paths that do not exist on disk add nothing.
            long removing = plan.Download.Select(f => f.Path).Concat(plan.Remove)
                .Select(p => new FileInfo(PackagePaths.Resolve(_root, p))).Where(f => f.Exists).Sum(f => f.Length);
            DiskSpace.Check(_root, downloading + removing);
        }

        /// <summary>The update waiting to be applied, or null.</summary>
        public PendingUpdate ReadPending()
        {
            // A missing, unreadable or malformed pending file reads as no pending update.
            try
            {
                if (!File.Exists(PendingPath))
                    return null;

                PendingUpdate pending = PackageJson.Read<PendingUpdate>(File.ReadAllBytes(PendingPath));
                // A record whose version does not parse, or whose kind is not a defined
                // PendingKind, is treated as absent instead of being applied.
                return SemanticVersion.TryParse(pending.Version, out _) && Enum.IsDefined(typeof(PendingKind), pending.Kind)
                    ? pending : null;
            }
            catch (IOException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Discards an update that was downloaded but not yet applied, together with what it cost.
        /// </summary>
        public void DiscardPending()
        {
            // The record is deleted first, so a staging folder that cannot be deleted is never
            // still referenced by a pending update.
            DeletePendingFile();

            // Looked up by package id here, whereas DownloadAsync asks with the manifest.
            string staging = _installer.StagingFolder(PackageId);
            try
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, recursive: true);
            }
            catch (IOException) { }          // something locked it; a later check discards it again
            catch (UnauthorizedAccessException) { }
        }

        private void DeletePendingFile()
        {
            // File.Delete exceptions propagate from here. Only the final delete in ApplyPending
            // swallows them.
            if (File.Exists(PendingPath)) File.Delete(PendingPath);
        }

        #endregion

        #region Applying

        /// <summary>
        /// Makes a pending update or rollback real. Meant to run between runs of the application,
        /// when none of its files are open.
        /// </summary>
        public AppUpdateResult ApplyPending()
        {
            // Declared outside the try, so a failure after the record is read still reports which
            // version it was.
            string version = null;

            try
            {
                PendingUpdate pending = ReadPending();
                if (pending == null)
                    return Failed(null, "No update is pending.");
                version = pending.Version;

                // An install that crashed mid-swap is recovered before anything else.
                _installer.Recover();

                // Read after recovery, so the record describes the folder as it stands once any
                // crashed swap is resolved.
                InstalledPackage current = _installer.LoadState().Find(PackageId);

                if (pending.Kind == PendingKind.Rollback)
                {
                    // A rollback goes ahead only if the kept previous version still equals the one
                    // named when it was requested. A missing record or no previous version also
                    // fails here.
                    if (current?.Previous?.Package.Version != version)
                    {
                        // The previous version changed since the rollback was requested.
                        DeletePendingFile();
                        return Failed(version, "There is no version " + version + " to go back to.");
                    }

                    _installer.Rollback(PackageId);
                }
                else
                {
                    PackageManifest manifest;
                    try
                    {
                        manifest = Verify(pending);
                    }
                    catch (Exception ex) when (ex is InvalidDataException || ex is FormatException
                        || ex is CryptographicException || ex is ArgumentException)
                    {
                        // A damaged or unsigned update will never verify, so leaving it would fail
                        // again on every launch. The old folder is untouched.
                        DeletePendingFile();
                        return Failed(version, "The pending update is damaged: " + ex.Message);
                    }

                    // The installed application is never replaced by something that is not newer.
                    if (current != null && SemanticVersion.Parse(manifest.Version).CompareTo(SemanticVersion.Parse(current.Version)) <= 0)
                    {
                        DiscardPending();
                        return Failed(version, "Version " + version + " is not newer than the installed " + current.Version + ".");
                    }

                    // Conflicts are overwritten, so the application's own files always take the
                    // manifest's content.
                    _installer.Apply(_installer.Plan(manifest), ConflictChoice.Overwrite);
                }

                try { DeletePendingFile(); }
                catch (IOException) { }           // already applied; a stale file is noticed next launch
                catch (UnauthorizedAccessException) { }

                return new AppUpdateResult { Success = true, Version = version };
            }
            catch (Exception ex)
            {
                // Any other exception, including one from Recover, Rollback or Apply, becomes a
                // failed result. In that case the pending file is left in place.
                return Failed(version, ex.Message);
            }
        }

        private static AppUpdateResult Failed(string version, string error)
            => new AppUpdateResult { Version = version, Error = error };

        // Verified again: what is about to be applied must be what was signed.
        private PackageManifest Verify(PendingUpdate pending)
        {
            // Both signed byte arrays are required. A rollback record has no catalog and could
            // never pass this check, which is why ApplyPending verifies only updates.
            if (pending.Catalog == null || pending.Manifest == null)
                throw new InvalidDataException("It is incomplete.");

            // ApplyPending's filter turns any exception of its four listed types into a discard of
            // the pending update.
            var signed = SignedCatalog.Verify(pending.Catalog, _trusted);
            // All four fields must match, so a manifest whose digest differs from the one the
            // catalog signed is refused.
            CatalogEntry entry = signed.Packages.FirstOrDefault(p =>
                p.Id == PackageId && p.Type == "app" && p.Version == pending.Version && p.ManifestSha256 == pending.ManifestSha256);
            if (entry == null)
                throw new InvalidDataException("The signed catalog does not name it.");

            return PackageDownloader.ReadManifest(entry, pending.Manifest);
        }

        /// <summary>The version the installer keeps, or null — what a rollback would go back to.</summary>
        public string PreviousVersion()
            => _installer.LoadState().Find(PackageId)?.Previous?.Package.Version;

        /// <summary>
        /// Asks to go back to the previous version. Only recorded: it is applied together with
        /// any pending update, between runs.
        /// </summary>
        public void RequestRollback()
        {
            // Throws when the installer keeps no previous version, so a rollback record is never
            // written without a target.
            string previous = PreviousVersion()
                ?? throw new InvalidOperationException("There is no previous version.");

            // No manifest or catalog is stored. ApplyPending checks only that the previous version
            // still matches.
            PackageInstaller.Save(PendingPath, new PendingUpdate
            {
                Kind = PendingKind.Rollback,
                Version = previous,
                CreatedUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// True when the application runs from a build folder rather than an installed copy.
        /// </summary>
        public static bool IsDevelopmentFolder(string folder)
        {
            // Walks from the folder up to the filesystem root. A solution file in any ancestor
            // counts.
            for (var dir = new DirectoryInfo(Path.GetFullPath(folder)); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "VeldaLin.sln"))) return true;
            return false;
        }

        #endregion

        #region Legacy cleanup

        // Files an earlier updater left in the application folder.
        private static readonly string[] LegacyNames = { "updater", "_updater", "VeldaLinUpdater", "VeldaLin.Updater" };
        /// <summary>
        /// Every name is tried with every extension: 4 names by 6 extensions gives 24 paths.
        /// </summary>
        private static readonly string[] LegacyExtensions = { ".exe", ".exe.config", ".dll", ".pdb", ".deps.json", ".runtimeconfig.json" };

        public void CleanUpLegacyFiles()
        {
            foreach (string name in LegacyNames)
                foreach (string extension in LegacyExtensions)
                {
                    // File.Delete does nothing for a file that is not there, so absent names cost
                    // nothing.
                    try { File.Delete(Path.Combine(_root, name + extension)); }
                    catch (IOException) { }           // still in use; a later start gets it
                    catch (UnauthorizedAccessException) { }
                }
        }

        #endregion
    }
}
