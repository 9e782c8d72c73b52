/*
 * Installs, updates, rolls back and removes packages under one application folder, and records
 * which package owns each file in installed.json. Plan compares a manifest with the recorded state
 * and the files on disk. Apply recomputes that plan under the lock, turns it into a journal of
 * moves, and hands the journal to Commit. Each call that changes state takes an exclusive lock
 * file and first runs RecoverLocked. Commit writes journal.json before moving any package file, so
 * a crash can be undone on the next call. Replaced files go to a per-transaction backup folder,
 * and each record keeps one previous install so Rollback can swap back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VeldaLin.Packages
{
    // installed.json records what this installer put on disk.
    public sealed class InstalledFile
    {
        /// <summary>
        /// Relative to the application folder with forward slashes; every use goes through
        /// PackagePaths.Resolve.
        /// </summary>
        public string Path { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Plan, Rollback, Remove and Examine decide by plain string equality between this and
        /// Hashing.FileSha256 of the file on disk.
        /// </summary>
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// One earlier record, plus the folder (relative to the application folder) holding the files
    /// its replacement moved aside.
    /// </summary>
    public sealed class PreviousInstall
    {
        public InstalledPackage Package { get; set; }
        /// <summary>
        /// Discard deletes this folder only when it starts with Packages/backup/.
        /// </summary>
        public string Backup { get; set; }
    }

    public sealed class InstalledPackage
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public List<InstalledFile> Files { get; set; } = new List<InstalledFile>();
        /// <summary>
        /// Only one level deep: Apply and Rollback clear Previous on the copy they store here.
        /// </summary>
        public PreviousInstall Previous { get; set; }

        // Recorded for an adopted install that matches no published version exactly.
        public const string UnknownVersion = "0.0.0";

        /// <summary>
        /// A non-null version replaces the manifest's own; Examine passes UnknownVersion for a
        /// partial match.
        /// </summary>
        public static InstalledPackage From(PackageManifest manifest, string version = null)
        {
            return new InstalledPackage
            {
                Id = manifest.Id,
                Type = manifest.Type,
                Version = version ?? manifest.Version,
                Files = manifest.Files.Select(f => new InstalledFile { Path = f.Path, Size = f.Size, Sha256 = f.Sha256 }).ToList()
            };
        }
    }

    public sealed class InstalledState
    {
        public List<InstalledPackage> Packages { get; set; } = new List<InstalledPackage>();
        /// <summary>
        /// Id of the last journal whose commit reached saving this state; RecoverLocked compares it
        /// with a leftover journal.
        /// </summary>
        public string Transaction { get; set; }

        public InstalledPackage Find(string id)
        {
            // Exact, case-sensitive match; if ids repeat, the first record wins.
            return Packages.FirstOrDefault(p => p.Id == id);
        }
    }

    public sealed class InstallPlan
    {
        public PackageManifest Manifest { get; internal set; }
        public InstalledPackage Current { get; internal set; }
        /// <summary>
        /// Manifest files whose content on disk differs, absent ones included; several entries may
        /// share one hash.
        /// </summary>
        public List<PackageFile> Download { get; } = new List<PackageFile>();
        /// <summary>
        /// Paths the current record owns that the manifest drops and that still exist on disk.
        /// </summary>
        public List<string> Remove { get; } = new List<string>();

        // Paths on disk that this package didn't write, or that changed since it did.
        public List<string> Conflicts { get; } = new List<string>();

        public long DownloadSize
        {
            // Identical contents count once: two paths sharing a hash with DownloadSize 100, plus
            // one other file of 50, give 150.
            get { return Download.GroupBy(f => f.Sha256).Sum(g => g.First().DownloadSize); }
        }
    }

    public sealed class AdoptionResult
    {
        public InstalledPackage Package { get; internal set; }
        public bool Exact { get; internal set; }
        /// <summary>
        /// Present on disk with content other than the manifest's.
        /// </summary>
        public List<string> Different { get; } = new List<string>();
        /// <summary>
        /// Absent on disk; Examine drops these from the adopted record.
        /// </summary>
        public List<string> Missing { get; } = new List<string>();
    }

    public sealed class PackageInstaller
    {
        private readonly string _root;
        /// <summary>
        /// Called after each committed operation with the running count, starting at 1; a
        /// SimulatedCrash thrown here leaves Commit without an undo.
        /// </summary>
        internal Action<int> AfterOperation { get; set; }

        public PackageInstaller(string applicationFolder)
        {
            // Made absolute once, so Operate can cut it off by length to get relative source
            // paths.
            _root = Path.GetFullPath(applicationFolder);
        }

        private string Work { get { return Path.Combine(_root, "Packages"); } }
        private string StatePath { get { return Path.Combine(Work, "installed.json"); } }
        private string JournalPath { get { return Path.Combine(Work, "journal.json"); } }

        public string StagingFolder(PackageManifest manifest)
        {
            return StagingFolder(manifest.Id);
        }

        internal string StagingFolder(string id)
        {
            PackagePaths.CheckId(id);
            // Staging lies inside the application folder, which Operate relies on when it makes
            // source paths relative.
            return Path.Combine(Work, "staging", id);
        }

        public InstalledState LoadState()
        {
            // With no installed.json yet, nothing is installed and an empty state is returned.
            return File.Exists(StatePath) ? PackageJson.Read<InstalledState>(File.ReadAllBytes(StatePath)) : new InstalledState();
        }

        public InstallPlan Plan(PackageManifest manifest)
        {
            manifest.Validate();
            InstalledState state = LoadState();
            InstalledPackage current = state.Find(manifest.Id);
            // An id keeps its type across versions; a manifest that changes it is refused before
            // anything is hashed.
            if (current != null && current.Type != manifest.Type)
                throw new InvalidDataException("Package changed its type.");
            // Files of every other package, case ignored, so a clash that differs only in letter
            // case still fails below.
            var others = new HashSet<string>(state.Packages.Where(p => p.Id != manifest.Id).SelectMany(p => p.Files).Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

            // What this package put where the last time it was installed.
            var previous = (current == null ? new List<InstalledFile>() : current.Files).ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase);

            var plan = new InstallPlan { Manifest = manifest, Current = current };
            foreach (var file in manifest.Files)
            {
                if (others.Contains(file.Path)) throw new InvalidDataException("Another package owns " + file.Path);
                // A null hash is handled below as no file on disk.
                var onDisk = Hashing.FileSha256(PackagePaths.Resolve(_root, file.Path));
                // Already in place with the manifest's content, so it is neither downloaded nor a
                // conflict.
                if (onDisk == file.Sha256) continue;
                // For example, a file last written with hash A, now B on disk, wanted as C, is
                // downloaded and flagged; with B equal to A it is downloaded quietly.
                plan.Download.Add(file);

                // A file on disk this package didn't write, or changed since it did, is a conflict.
                if (onDisk != null && (!previous.TryGetValue(file.Path, out string was) || was != onDisk)) plan.Conflicts.Add(file.Path);
            }
            // Case ignored, like the dictionary, so a path that only changed letter case is not
            // removed.
            var wanted = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var old in previous.Where(o => !wanted.Contains(o.Key)))
            {
                string hash = Hashing.FileSha256(PackagePaths.Resolve(_root, old.Key));
                // A dropped file already gone needs no removal and raises no conflict.
                if (hash == null) continue;
                plan.Remove.Add(old.Key);
                // Still removed, but flagged because its content differs from what this package
                // wrote.
                if (hash != old.Value) plan.Conflicts.Add(old.Key);
            }
            return plan;
        }

        // Overwriting a path changed since this package wrote it would lose the
        // edit silently; the caller asks the user and can keep the client's copy.
        public bool Apply(InstallPlan plan, ConflictChoice conflicts = ConflictChoice.Cancel)
        {
            // The lock is held for the whole call; a second caller cannot open the lock file until
            // this one is disposed.
            using (Lock())
            {
                RecoverLocked();
                // Disk and state may have changed since the caller planned, so the plan is rebuilt
                // here; only the passed plan's manifest is used.
                InstallPlan recomputed = Plan(plan.Manifest);
                // Returns false with nothing changed.
                if (recomputed.Conflicts.Count > 0 && conflicts == ConflictChoice.Cancel) return false;
                // With Keep, every conflicting path is left out of both downloads and removals;
                // any choice other than Cancel or Keep overwrites them.
                var kept = new HashSet<string>(conflicts == ConflictChoice.Keep ? recomputed.Conflicts : new List<string>(), StringComparer.OrdinalIgnoreCase);

                string staging = StagingFolder(plan.Manifest);
                var journal = NewJournal(plan.Manifest.Id);
                var used = new Dictionary<string, int>();
                foreach (var file in recomputed.Download.Where(f => !kept.Contains(f.Path)))
                {
                    string source = PackageDownloader.StagedPath(staging, file);
                    // Every staged file is checked before anything moves, so a missing or partial
                    // download stops the install unchanged.
                    if (Hashing.FileSha256(source) != file.Sha256) throw new InvalidDataException("Not downloaded: " + file.Path);

                    // identical contents collapse to one file in the store, but each package path is its own.
                    used.TryGetValue(file.Sha256, out int copies);
                    // Commit moves each source away, so repeats need their own copy: for three
                    // paths sharing a hash, the first uses the staged file, the second a copy with
                    // suffix .1, the third .2.
                    used[file.Sha256] = copies + 1;
                    if (copies > 0)
                    {
                        File.Copy(source, source + "." + copies, true);
                        source += "." + copies;
                    }
                    journal.Operations.Add(Operate(file.Path, source));
                }
                // Removals carry no source, so Commit only moves the old file into the backup.
                journal.Operations.AddRange(recomputed.Remove.Where(p => !kept.Contains(p)).Select(p => Operate(p, null)));

                var state = LoadState();
                InstalledPackage current = state.Find(plan.Manifest.Id);
                // The record comes from the manifest, not the plan, so paths kept under Keep are
                // still listed as owned.
                var record = InstalledPackage.From(plan.Manifest);
                if (current != null)
                {
                    // A deep copy, so clearing Previous does not touch the loaded current record.
                    var old = Copy(current);
                    old.Previous = null;
                    // The backup is this journal's folder, where Commit moves every file it
                    // replaces or removes.
                    record.Previous = new PreviousInstall { Package = old, Backup = journal.Backup };
                }
                Commit(journal, state, plan.Manifest.Id, record);
                // The backup from two installs ago is no longer referenced by any record.
                Discard(current == null ? null : current.Previous);
                DeleteFolder(staging);
                return true;
            }
        }

        public void Rollback(string id)
        {
            using (Lock())
            {
                RecoverLocked();
                var state = LoadState();
                InstalledPackage current = state.Find(id);
                // Rollback needs both a recorded install and a previous one.
                if (current == null) throw new InvalidOperationException(id + " is not installed.");
                if (current.Previous == null) throw new InvalidOperationException(id + " has no previous version.");
                // The stored backup path is validated before it is joined with file paths below.
                PackagePaths.CheckRelative(current.Previous.Backup);

                var journal = NewJournal(id);
                var old = current.Previous.Package.Files.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase);

                foreach (var file in current.Previous.Package.Files)
                {
                    string saved = current.Previous.Backup + "/" + file.Path;
                    // A saved copy exists only for files the later install replaced; a file with
                    // no saved copy that is still on disk stays as it is, and one that is also
                    // absent cannot be restored.
                    if (File.Exists(PackagePaths.Resolve(_root, saved))) journal.Operations.Add(Operate(file.Path, PackagePaths.Resolve(_root, saved)));
                    else if (!File.Exists(PackagePaths.Resolve(_root, file.Path))) throw new IOException("Cannot roll back, no saved copy of " + file.Path);
                }

                // Only what this version brought in, and only where it is unchanged.
                journal.Operations.AddRange(current.Files.Where(f => !old.ContainsKey(f.Path) && Hashing.FileSha256(PackagePaths.Resolve(_root, f.Path)) == f.Sha256).Select(f => Operate(f.Path, null)));

                // The roles swap: the restored record keeps the current one as Previous, backed by
                // this journal's folder, so a second Rollback returns to the later version.
                var restored = Copy(current.Previous.Package);
                var remembered = Copy(current);
                remembered.Previous = null;
                restored.Previous = new PreviousInstall { Package = remembered, Backup = journal.Backup };
                Commit(journal, state, id, restored);
                // Its saved files were moved back above; Discard removes what remains of that
                // folder.
                Discard(current.Previous);
            }
        }

        // A backup is only needed until the next install arrives.
        public void Remove(string id)
        {
            using (Lock())
            {
                RecoverLocked();
                var state = LoadState();
                InstalledPackage current = state.Find(id);
                if (current == null) throw new InvalidOperationException(id + " is not installed.");
                var journal = NewJournal(id);
                // Only files still matching their recorded hash are deleted; edited ones stay on
                // disk and are no longer owned by any record.
                journal.Operations.AddRange(current.Files.Where(f => Hashing.FileSha256(PackagePaths.Resolve(_root, f.Path)) == f.Sha256).Select(f => Operate(f.Path, null)));
                // A null package drops the record from the state.
                Commit(journal, state, id, null);
                Discard(current.Previous);
                // The files just backed up are deleted too, so the removal cannot be undone once
                // this returns.
                DeleteFolder(PackagePaths.Resolve(_root, journal.Backup));
            }
        }

        // A plugin's config.json and logs/ belong to the user, so they stay behind.
        public string RemovePlugin(string id, string folder)
        {
            using (Lock())
            {
                RecoverLocked();
                PackagePaths.CheckRelative(folder);
                // Only a folder exactly one level below Plugins/, such as Plugins/foo;
                // Plugins/foo/bar fails.
                if (!folder.StartsWith("Plugins/", StringComparison.OrdinalIgnoreCase) || folder.Split('/').Length != 2) throw new InvalidDataException("Not a plugin folder: " + folder);
                var directory = new DirectoryInfo(PackagePaths.Resolve(_root, folder));
                if (!directory.Exists) throw new DirectoryNotFoundException("No folder " + folder);
                // The folder itself and every subfolder are checked, so the enumeration below
                // cannot follow a link out of the plugin folder.
                if (new[] { directory }.Concat(directory.EnumerateDirectories("*", SearchOption.AllDirectories)).Any(d => (d.Attributes & FileAttributes.ReparsePoint) != 0))
                    throw new IOException(folder + " contains a link to another folder. Remove it by hand.");

                var state = LoadState();
                // The id need not be recorded: the files are taken from the folder, not from the
                // state.
                InstalledPackage current = state.Find(id);
                var journal = NewJournal(id);
                foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    string rel = file.FullName.Substring(directory.FullName.Length + 1).Replace('\\', '/');
                    // Only the top level counts, so a config.json in a subfolder is removed.
                    if (rel.Equals("config.json", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("logs/", StringComparison.OrdinalIgnoreCase)) continue;
                    journal.Operations.Add(Operate(folder + "/" + rel, null));
                }

                // Unlike Remove, the backup folder is kept and its path returned, so the removed
                // files stay recoverable.
                Commit(journal, state, id, null);
                Discard(current == null ? null : current.Previous);

                // Deepest first, so an emptied folder is gone before its parent is asked about.
                foreach (var folderOnDisk in directory.EnumerateDirectories("*", SearchOption.AllDirectories).OrderByDescending(d => d.FullName.Length).Concat(new[] { directory }))
                {
                    // Failures are ignored; a folder still holding config.json or logs stays, and
                    // so do its parents.
                    try { if (!folderOnDisk.EnumerateFileSystemInfos().Any()) folderOnDisk.Delete(); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                return journal.Backup;
            }
        }

        // The files on disk might already be an install of one of the published versions.
        public AdoptionResult Examine(IEnumerable<PackageManifest> publishedVersions)
        {
            // Cached by path across versions, so each file on disk is hashed once however many
            // versions list it.
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var best = new AdoptionResult();
            int bestMatched = 0;

            // Newest first; a later version must score strictly higher, so ties go to the newer
            // one.
            foreach (var manifest in publishedVersions.OrderByDescending(m => SemanticVersion.Parse(m.Version)))
            {
                manifest.Validate();
                var result = new AdoptionResult();
                int matched = 0;
                foreach (var file in manifest.Files)
                {
                    if (!hashes.TryGetValue(file.Path, out string hash))
                        hashes[file.Path] = hash = Hashing.FileSha256(PackagePaths.Resolve(_root, file.Path));
                    if (hash == null) result.Missing.Add(file.Path);
                    else if (hash != file.Sha256) result.Different.Add(file.Path);
                    else matched++;
                }
                // A version with none of its files on disk is skipped.
                if (matched + result.Different.Count == 0) continue;

                result.Exact = result.Different.Count == 0 && result.Missing.Count == 0;
                // The newest exact match cannot be displaced. Otherwise the score is matches plus
                // one, so differing files alone score 1, above the starting 0. A newer version
                // matching 3 scores 4 and loses to an older one matching 5, which scores 6.
                int score = result.Exact ? int.MaxValue : matched + 1;
                if (score > bestMatched)
                {
                    bestMatched = score;
                    result.Package = InstalledPackage.From(manifest, result.Exact ? null : InstalledPackage.UnknownVersion);
                    // Differing files stay listed with the manifest's hash, so Plan later flags
                    // them as conflicts when it replaces them.
                    result.Package.Files.RemoveAll(f => result.Missing.Contains(f.Path));
                    best = result;
                }
            }
            // If no version has any file on disk, Package stays null and Exact false.
            return best;
        }

        public void Register(InstalledPackage package)
        {
            using (Lock())
            {
                RecoverLocked();
                var state = LoadState();
                if (state.Find(package.Id) != null) throw new InvalidOperationException(package.Id + " is already installed.");
                // A file that another recorded package owns stays its own: Plan keeps one owner a
                // file, so an adopted record never claims it.
                package.Files.RemoveAll(f => state.Packages.Any(p => p.Files.Any(o => o.Path.Equals(f.Path, StringComparison.OrdinalIgnoreCase))));
                // The caller's object is filtered in place and stored as is; no journal is written
                // and Transaction is unchanged, since no file moves.
                state.Packages.Add(package);
                Save(StatePath, state);
            }
        }

        internal void Unregister(string id)
        {
            using (Lock())
            {
                RecoverLocked();
                var state = LoadState();
                InstalledPackage package = state.Find(id);
                // An unknown id is ignored.
                if (package == null) return;
                state.Packages.Remove(package);
                Save(StatePath, state);
                // The record and its backup go, but the installed files stay on disk.
                Discard(package.Previous);
            }
        }

        public void Recover()
        {
            using (Lock())
            {
                RecoverLocked();
            }
        }

        private void RecoverLocked()
        {
            if (File.Exists(JournalPath))
            {
                var journal = PackageJson.Read<Journal>(File.ReadAllBytes(JournalPath));
                // A matching Transaction means the state was saved and only deleting the journal
                // was missed; anything else means the moves are undone.
                if (LoadState().Transaction != journal.Id) Undo(journal);
                File.Delete(JournalPath);
            }
        }

        private Journal NewJournal(string id)
        {
            PackagePaths.CheckId(id);
            string transaction = Guid.NewGuid().ToString("N");
            // Each transaction gets its own backup folder under Packages/backup/<id>/, named by a
            // fresh 32-digit hex Guid.
            return new Journal { Id = transaction, Backup = "Packages/backup/" + id + "/" + transaction };
        }

        private Operation Operate(string path, string source)
        {
            // OldSha256 is what is there now, null when nothing is. Source is cut to root length
            // plus one separator, so it must lie inside the application folder: root C:\App and
            // source C:\App\Packages\staging\foo\x give Packages/staging/foo/x.
            return new Operation
            {
                Path = path,
                OldSha256 = Hashing.FileSha256(PackagePaths.Resolve(_root, path)),
                Source = source == null ? null : source.Substring(_root.TrimEnd('\\', '/').Length + 1).Replace('\\', '/')
            };
        }

        private void Commit(Journal journal, InstalledState state, string id, InstalledPackage package)
        {
            // The journal is on disk before any file moves, so a crash at any later point leaves
            // it for RecoverLocked.
            Save(JournalPath, journal);
            try
            {
                int done = 0;
                foreach (var operation in journal.Operations)
                {
                    string destination = PackagePaths.Resolve(_root, operation.Path);
                    // The existing file goes to the backup first because File.Move does not
                    // overwrite its destination.
                    if (operation.OldSha256 != null) Move(destination, PackagePaths.Resolve(_root, journal.Backup + "/" + operation.Path));
                    if (operation.Source != null) Move(PackagePaths.Resolve(_root, operation.Source), destination);
                    if (AfterOperation != null) AfterOperation(++done);
                }
                state.Packages.RemoveAll(p => p.Id == id);
                if (package != null) state.Packages.Add(package);
                // Saving Transaction together with the package list is what marks the commit as
                // finished.
                state.Transaction = journal.Id;
                Save(StatePath, state);
            }
            catch (SimulatedCrash) { throw; }
            catch
            {
                // Any other failure, the state save included, reverses the moves and drops the
                // journal before rethrowing.
                Undo(journal);
                File.Delete(JournalPath);
                throw;
            }
            File.Delete(JournalPath);
        }

        private void Undo(Journal journal)
        {
            // Reverse order matters when a path was both removed and recreated in the same update.
            foreach (var operation in journal.Operations.AsEnumerable().Reverse())
            {
                string destination = PackagePaths.Resolve(_root, operation.Path);
                string recorded = operation.Source == null ? null : PackagePaths.Resolve(_root, operation.Source);
                // A missing source with different content at the destination means the source was
                // moved in; it goes back, so staging is intact for a retry.
                if (recorded != null && !File.Exists(recorded) && File.Exists(destination) && Hashing.FileSha256(destination) != operation.OldSha256) Move(destination, recorded);
                if (operation.OldSha256 != null)
                {
                    string saved = PackagePaths.Resolve(_root, journal.Backup + "/" + operation.Path);
                    // No saved copy means the backup move never happened, so the destination is
                    // untouched.
                    if (!File.Exists(saved)) continue;

                    // The destination still holds the old content, so the saved copy is redundant.
                    if (Hashing.FileSha256(destination) == operation.OldSha256) File.Delete(saved);
                    else
                    {
                        // File.Move cannot overwrite, so whatever stands at the destination is
                        // deleted first.
                        if (File.Exists(destination)) File.Delete(destination);
                        Move(saved, destination);
                    }
                }
            }
            DeleteFolder(PackagePaths.Resolve(_root, journal.Backup));
        }

        private void Discard(PreviousInstall previous)
        {
            if (previous == null) return;
            PackagePaths.CheckRelative(previous.Backup);
            // Compared case-sensitively; a backup path outside Packages/backup/ is never deleted.
            if (previous.Backup.StartsWith("Packages/backup/", StringComparison.Ordinal))
                DeleteFolder(PackagePaths.Resolve(_root, previous.Backup));
        }

        private static InstalledPackage Copy(InstalledPackage package)
        {
            // Deep copy by a JSON round trip.
            return PackageJson.Read<InstalledPackage>(PackageJson.WriteBytes(package));
        }

        private static void Move(string from, string to)
        {
            // Parent folders are created as needed; the move throws if the destination exists.
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Move(from, to);
        }

        internal static void Save(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Write, flush to disk, then swap in, so a crash while writing leaves the previous
            // contents in place.
            string temporary = path + ".tmp";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write))
            {
                var bytes = PackageJson.WriteBytes(value);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // File.Replace needs an existing target, so the first save moves instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        private static void DeleteFolder(string path)
        {
            // Errors are swallowed and the folder may remain.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private FileStream Lock()
        {
            Directory.CreateDirectory(Work);
            // FileShare.None keeps any other open of the file from succeeding, within this process
            // too, until the returned stream is disposed.
            return new FileStream(Path.Combine(Work, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        private sealed class Operation
        {
            public string Path { get; set; }
            /// <summary>
            /// Null when the path was empty, in which case Commit backs nothing up.
            /// </summary>
            public string OldSha256 { get; set; }
            /// <summary>
            /// Relative path moved into Path; null for a removal.
            /// </summary>
            public string Source { get; set; }
        }

        private sealed class Journal
        {
            /// <summary>
            /// Matched against InstalledState.Transaction.
            /// </summary>
            public string Id { get; set; }
            public string Backup { get; set; }
            public List<Operation> Operations { get; set; } = new List<Operation>();
        }

        /// <summary>
        /// Commit rethrows this without undoing or deleting the journal, leaving things as a real
        /// crash would.
        /// </summary>
        internal sealed class SimulatedCrash : Exception { }
    }
}
