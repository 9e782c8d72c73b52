using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace VeldaLin.Packages
{
    /// <summary>A validated application update waiting for its files.</summary>
    public sealed class AppUpdateOffer
    {
        public string Version { get; internal set; }
        public CatalogEntry Entry { get; internal set; }
        public PackageManifest Manifest { get; internal set; }
        public InstallPlan Plan { get; internal set; }
        public long DownloadSize { get; internal set; }

        /// <summary>Does applying this update copy a new hook library?</summary>
        public bool HookChanged { get; internal set; }

        // The exact signed inputs, saved verbatim with the package so an offline relaunch re-verifies them.
        internal byte[] ManifestBytes { get; set; }
        /// <summary>
        /// Kept beside ManifestBytes so the pending file can hold the catalog that names this
        /// manifest's hash.
        /// </summary>
        internal byte[] CatalogBytes { get; set; }
    }

    /// <summary>Everything the main executable needs to carry out an update once every file is written and the
    /// application has stopped.</summary>
    public sealed class PendingUpdate
    {
        /// <summary>
        /// Stored by name, so a renumbered enum does not turn a saved update into a rollback or the
        /// reverse.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PendingKind Kind { get; set; }
        public string Version { get; set; }
        public DateTime CreatedUtc { get; set; }

        // The signed manifest and catalog, saved verbatim so a later start re-verifies them against the key
        // built into it instead of trusting file names.
        public string ManifestSha256 { get; set; }
        /// <summary>
        /// Null for a rollback request, which carries only Kind, Version and CreatedUtc.
        /// </summary>
        public byte[] Manifest { get; set; }
        public byte[] Catalog { get; set; }
    }

    /// <summary>The outcome of applying a pending action, for the balloon that reports the result.</summary>
    public sealed class AppUpdateResult
    {
        public bool Success { get; internal set; }
        public string Version { get; internal set; }
        public string Error { get; internal set; }
    }

    /// <summary>
    /// Updates and rolls back the application itself. Everything here stages and verifies while the user works;
    /// the swap happens in the next <see cref="ApplyPending"/>, before any file of the application is loaded.
    /// </summary>
    public sealed class AppUpdate
    {
        /// <summary>The stable application identity in the catalog.</summary>
        public const string PackageId = "veldalin";

        private readonly string _root;
        private readonly PackageDownloader _downloader;
        private readonly PackageInstaller _installer;
        private readonly SigningKey[] _trusted;

        public AppUpdate(string applicationFolder, PackageDownloader downloader, params SigningKey[] trusted)
        {
            _root = Path.GetFullPath(applicationFolder);
            _downloader = downloader;
            _installer = new PackageInstaller(_root);
            _trusted = trusted;
        }

        /// <summary>
        /// The one place the pending action lives; its presence alone makes the next start try to
        /// apply it.
        /// </summary>
        private string PendingPath { get { return Path.Combine(_root, "Packages", "pending-update.json"); } }

        /// <summary>Finds whether a newer application version is available for this channel and environment.</summary>
        public Task<AppUpdateOffer> CheckAsync(string localVersion, IReadOnlyDictionary<string, string[]> environment,
                                               CancellationToken cancel = default)
        {
            return Task.Run(async () =>
            {
                // Parsed first, so a malformed local version fails before any network request.
                SemanticVersion local = SemanticVersion.Parse(localVersion);
                // Finishes or undoes an interrupted installation before the state is read or
                // planned against.
                _installer.Recover();

                SignedDocument signed = await CatalogSequence.FetchAsync(_root, _downloader, _trusted, cancel)
                                                             .ConfigureAwait(false);
                CatalogEntry entry = signed.Catalog.NewestCompatible(PackageId, environment, "stable");
                // Returns null, not an offer, when nothing newer exists, when the entry is not the
                // application, or when it equals or precedes the running version.
                if (entry == null || entry.Type != "app" || SemanticVersion.Parse(entry.Version).CompareTo(local) <= 0)
                    return null;

                byte[] bytes = await _downloader.FetchManifestBytesAsync(entry, cancel).ConfigureAwait(false);
                PackageManifest manifest = PackageDownloader.ReadManifest(entry, bytes);

                // An installation by an older build records no application version. Adopt what is on disk
                // first, so a version the installer does not know is not presented as ready to install.
                await AdoptAsync(signed.Catalog, local, cancel).ConfigureAwait(false);

                // Planned only after adoption, so the plan compares against the record that
                // matches the files on disk.
                InstallPlan plan = _installer.Plan(manifest);
                return new AppUpdateOffer
                {
                    Version = entry.Version, Entry = entry, Manifest = manifest, Plan = plan,
                    DownloadSize = plan.DownloadSize,
                    HookChanged = plan.Download.Any(f => IsHook(f.Path)),
                    ManifestBytes = bytes, CatalogBytes = signed.Bytes
                };
            }, cancel);
        }

        // Learns what is already installed, the way ContentSetup does for plugins, so a file a version created
        // is removed when that version is no longer wanted.
        //
        // One deliberate difference: if the record is already at |local|, this asks nothing. The plugin path
        // asks for every published version on the chance one of them is installed under another name; for the
        // application that multiplies the requests by the number of published versions.
        private async Task AdoptAsync(Catalog catalog, SemanticVersion local, CancellationToken cancel)
        {
            InstalledPackage record = _installer.LoadState().Find(PackageId);
            // A record at 0.0.0 or at the running version is trusted as is, and no manifests are
            // fetched.
            if (record != null && (record.Version == "0.0.0" || SemanticVersion.Parse(record.Version).Equals(local)))
                return;

            var published = new System.Collections.Generic.List<PackageManifest>();
            foreach (CatalogEntry entry in catalog.Packages.Where(p => p.Id == PackageId && p.Type == "app"))
                published.Add(await _downloader.FetchManifestAsync(entry, cancel).ConfigureAwait(false));

            AdoptionResult result = _installer.Examine(published);
            // The old record is dropped before registering, so a stale version never stays
            // recorded beside the adopted one.
            if (record != null) _installer.Unregister(PackageId);
            if (result.Package != null) _installer.Register(result.Package);
        }

        private static bool IsHook(string path)
        {
            return path.Equals("VeldaLin.Hook-x86.dll", StringComparison.OrdinalIgnoreCase)
                || path.Equals("VeldaLin.Hook-x64.dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Downloads and verifies every file of the offered update, then records it as pending. Nothing is
        /// replaced: the swap happens at the next application start, when no file is in use.
        /// </summary>
        public Task DownloadAsync(AppUpdateOffer offer, IProgress<DownloadProgress> progress = null,
                                  CancellationToken cancel = default)
        {
            return Task.Run(async () =>
            {
                // A pending file from an earlier offer must not survive while this one stages; if
                // the download fails, nothing stays pending.
                DeletePendingFile();

                string staging = _installer.StagingFolder(offer.Manifest);
                // Checked before any transfer, so a short disk fails at once rather than midway.
                CheckFreeSpace(offer.Plan, staging);

                await _downloader.DownloadAsync(offer.Plan.Download, staging, progress, 4, cancel)
                                 .ConfigureAwait(false);
                // The downloader may return on cancellation; this keeps a cancelled download from
                // being recorded as pending.
                cancel.ThrowIfCancellationRequested();

                // Written last: the pending file exists only once every file is staged and
                // verified.
                PackageInstaller.Save(PendingPath, new PendingUpdate
                {
                    Kind = PendingKind.Update, Version = offer.Version, CreatedUtc = DateTime.UtcNow,
                    ManifestSha256 = offer.Entry.ManifestSha256,
                    Manifest = offer.ManifestBytes, Catalog = offer.CatalogBytes
                });
            }, cancel);
        }

        // The staged copies and the existing files that are replaced or removed at the swap both sit under the
        // application folder, so all of them have to fit on top of what is already there.
        private void CheckFreeSpace(InstallPlan plan, string staging)
        {
            // Example: 300 MB still to download, plus 120 MB of installed files being replaced and
            // 20 MB being removed, needs 440 MB free. Files already staged are not counted again.
            long needed = plan.Download.Where(f => !File.Exists(PackageDownloader.StagedPath(staging, f)))
                              .Sum(f => f.Size)
                        + plan.Download.Select(f => f.Path).Concat(plan.Remove)
                              .Select(p => new FileInfo(PackagePaths.Resolve(_root, p))).Where(f => f.Exists)
                              .Sum(f => f.Length);
            DiskSpace.Check(_root, needed);
        }

        /// <summary>The pending action the main executable will carry out on this start, if any.</summary>
        public PendingUpdate ReadPending()
        {
            try
            {
                if (!File.Exists(PendingPath)) return null;
                var pending = PackageJson.Read<PendingUpdate>(File.ReadAllBytes(PendingPath));
                SemanticVersion ignored;
                // A file with an unparsable version or an unknown kind counts as absent rather
                // than failing the start.
                bool usable = SemanticVersion.TryParse(pending.Version, out ignored)
                           && Enum.IsDefined(typeof(PendingKind), pending.Kind);
                return usable ? pending : null;
            }
            catch (IOException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>Discards a pending update, staged or not, without touching the installed version.</summary>
        public void DiscardPending()
        {
            DeletePendingFile();
            // Uses the application id, so any staged version of it goes, not only the one the
            // pending file named.
            string staging = _installer.StagingFolder(PackageId);
            try
            {
                // Left in place if it cannot be removed now; a later discard or download tries
                // again.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void DeletePendingFile()
        {
            if (File.Exists(PendingPath)) File.Delete(PendingPath);
        }

        /// <summary>
        /// Carries out the pending action. Called while starting, before the settings are loaded and before
        /// the window, the hook, or the swarm exist, so every file this replaces or removes is ours to take.
        /// </summary>
        public AppUpdateResult ApplyPending()
        {
            string requested = null;
            try
            {
                PendingUpdate pending = ReadPending();
                if (pending == null) return Failed(null, "No update is pending.");
                // Captured early so a failure report still names the version that was attempted.
                requested = pending.Version;

                // Recovery runs before LoadState, so the record reflects a completed or undone
                // earlier attempt.
                _installer.Recover();
                InstalledPackage record = _installer.LoadState().Find(PackageId);

                if (pending.Kind == PendingKind.Rollback)
                {
                    // Only the immediately previous version can be restored; any other request is
                    // dropped instead of retried.
                    if (record == null || record.Previous == null || record.Previous.Package.Version != requested)
                    {
                        DeletePendingFile();
                        return Failed(requested, "There is no version " + requested + " to go back to.");
                    }
                    _installer.Rollback(PackageId);
                }
                else
                {
                    // Re-verified now, against the key built into this build. A file staged before an update
                    // that could not be applied is never installed just because it once downloaded.
                    PackageManifest manifest;
                    try
                    {
                        manifest = Verify(pending);
                    }
                    catch (Exception ex) when (ex is InvalidDataException || ex is FormatException
                                               || ex is CryptographicException || ex is ArgumentException)
                    {
                        // A damaged pending file would fail on every start, so it is deleted
                        // rather than left to retry.
                        DeletePendingFile();
                        return Failed(requested, "The pending update is damaged: " + ex.Message);
                    }

                    // An update only moves forward. If the installed version already matches or passed what
                    // is pending, installing it would downgrade.
                    if (record != null && SemanticVersion.Parse(manifest.Version)
                                                         .CompareTo(SemanticVersion.Parse(record.Version)) <= 0)
                    {
                        // Also removes the staged files, since they can never be installed over
                        // the current version.
                        DiscardPending();
                        return Failed(requested, "Version " + requested + " is not newer than the installed "
                                               + record.Version + ".");
                    }
                    // Overwrite: the application's own files replace whatever is on disk, with no
                    // conflict prompt at start.
                    _installer.Apply(_installer.Plan(manifest), ConflictChoice.Overwrite);
                }

                // A failure to remove the handled file must not report the installation itself as a failure.
                try { DeletePendingFile(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                return new AppUpdateResult { Success = true, Version = requested };
            }
            catch (Exception ex)
            {
                // The attempt stays pending, so the next start tries again.
                return Failed(requested, ex.Message);
            }
        }

        private static AppUpdateResult Failed(string version, string error)
        {
            return new AppUpdateResult { Version = version, Error = error };
        }

        // Root of trust: the signed catalog, and then the manifest against the hash it names. Both are checked
        // with the key built into this build, never one read from a file beside them.
        private PackageManifest Verify(PendingUpdate pending)
        {
            // A rollback-shaped or truncated file lacks these and is reported as damaged.
            if (pending.Catalog == null || pending.Manifest == null)
                throw new InvalidDataException("It is incomplete.");
            Catalog catalog = SignedCatalog.Verify(pending.Catalog, _trusted);
            // All four fields must match one signed entry, so a manifest cannot be paired with
            // another version's hash.
            CatalogEntry entry = catalog.Packages.FirstOrDefault(p =>
                    p.Id == PackageId && p.Type == "app" && p.Version == pending.Version
                 && p.ManifestSha256 == pending.ManifestSha256);
            if (entry == null) throw new InvalidDataException("The signed catalog does not name it.");
            return PackageDownloader.ReadManifest(entry, pending.Manifest);
        }

        /// <summary>The version this installation can go back to, or null when it has none.</summary>
        public string PreviousVersion()
        {
            InstalledPackage record = _installer.LoadState().Find(PackageId);
            // Null when nothing is recorded or there is no previous version.
            return record?.Previous?.Package.Version;
        }

        /// <summary>Records a request to return to the previous version at the next start.</summary>
        public void RequestRollback()
        {
            // Fails at request time, so an impossible rollback is never written as pending.
            string version = PreviousVersion()
                ?? throw new InvalidOperationException("There is no previous version.");
            PackageInstaller.Save(PendingPath, new PendingUpdate
            {
                Kind = PendingKind.Rollback, Version = version, CreatedUtc = DateTime.UtcNow
            });
        }

        /// <summary>Whether this folder lies inside a source checkout rather than an installation.</summary>
        public static bool IsDevelopmentFolder(string folder)
        {
            DirectoryInfo directory = new DirectoryInfo(Path.GetFullPath(folder));
            while (directory != null)
            {
                // Walks up to the drive root; any ancestor holding the solution file counts.
                if (File.Exists(Path.Combine(directory.FullName, "VeldaLin.sln"))) return true;
                directory = directory.Parent;
            }
            return false;
        }

        // Earlier builds installed an updater program and its libraries under these names, and nothing in
        // this package declares it, so the inventory never removes it.
        private static readonly string[] LegacyNames =
        {
            "updater", "_updater", "VeldaLinUpdater", "VeldaLin.Updater"
        };

        /// <summary>
        /// Removes the remains of an earlier updater. A file that cannot go now is simply left in place.
        /// </summary>
        public void CleanUpLegacyFiles()
        {
            // File.Delete does not throw for a missing file, so every name and extension pair is
            // simply tried.
            foreach (string name in LegacyNames)
                foreach (string extension in LegacyExtensions)
                    try { File.Delete(Path.Combine(_root, name + extension)); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static readonly string[] LegacyExtensions =
        {
            ".exe", ".exe.config", ".dll", ".pdb", ".deps.json", ".runtimeconfig.json"
        };
    }
}
