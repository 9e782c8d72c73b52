/*
 * Maintains a folder repository that holds content-addressed file blobs, per-version JSON
 * manifests and one signed catalog. Publish collects the source files and hashes each one into a
 * manifest. It then compares the new manifest against the newest published version, stores any
 * missing blobs and writes the manifest. Last, it adds a catalog entry. Block and Remove change
 * only the catalog, and Verify checks the catalog, every manifest and every blob. Each catalog
 * change follows the same order: LoadCatalog verifies against the public part of the key, the list
 * is edited, and Save raises the sequence number and signs again with the private key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace VeldaLin.Packages
{
    /// <summary>Folder repository: content addressed blobs, manifests and a signed catalog.</summary>
    public sealed class PackageRepository
    {
        private readonly string _folder;
        private readonly SigningKey _key;

        public PackageRepository(string folder, SigningKey key)
        {
            // The folder is stored as a full path, so later relative paths resolve against a fixed
            // root and not the current directory.
            _folder = Path.GetFullPath(folder);
            _key = key;
        }

        public Catalog LoadCatalog()
        {
            var file = Path.Combine(_folder, SignedCatalog.FileName);
            // With no catalog file, an empty catalog is returned, so the first publish starts from
            // nothing.
            return File.Exists(file)
                ? SignedCatalog.Verify(File.ReadAllBytes(file), _key.PublicPart())
                : new Catalog();
        }

        /// <summary>
        /// Publishes one version. It must be newer than every published version of the
        /// package, unless replaceExisting republishes the latest one.
        /// </summary>
        public PackResult Publish(PackDefinition definition, string sourceRoot, string version,
            string channel = "stable", bool replaceExisting = false)
        {
            var parsed = SemanticVersion.Parse(version);
            // The version is normalized to canonical form, so "1.2" becomes "1.2.0". The string
            // comparisons against catalog versions below depend on this form.
            version = parsed.ToString();
            PackagePaths.CheckId(definition.Id);
            var catalog = LoadCatalog();
            // The list is sorted newest first, so existing[0] is the latest published version of
            // this id.
            var existing = catalog.Packages.Where(p => p.Id == definition.Id)
                .OrderByDescending(p => SemanticVersion.Parse(p.Version)).ToList();
            // Replacing applies only when the flag is set and this exact version is already in the
            // catalog.
            var replacing = replaceExisting && existing.Any(p => p.Version == version);
            if (existing.Any(p => p.Type != definition.Type))
                throw new InvalidDataException("A package cannot change its type.");
            // Example: with 1.2.0 as the latest, publishing 1.1.0 fails. Publishing 1.2.0 also
            // fails unless replaceExisting is set. An older version cannot be replaced, because it
            // compares below the latest one.
            if (existing.Count > 0 && (parsed.CompareTo(SemanticVersion.Parse(existing[0].Version)) < 0 ||
                (parsed.CompareTo(SemanticVersion.Parse(existing[0].Version)) == 0 && !replacing)))
                throw new InvalidDataException($"Version {version} is not newer than published {existing[0].Version}.");

            // Collect returns target paths mapped to source files, sorted and without regard to
            // case.
            var collected = Collect(definition, sourceRoot, version);
            var manifest = new PackageManifest
            {
                Id = definition.Id,
                Type = definition.Type,
                Version = version,
                Channel = channel,
                Title = definition.Title,
                Description = definition.Description,
                Author = definition.Author,
                Requires = definition.Requires,
                Permissions = definition.Permissions,
                Files = collected.Select(entry =>
                {
                    // Each source is opened once to get its size and its SHA-256 hash.
                    using (var stream = File.OpenRead(entry.Value))
                        return new PackageFile { Path = entry.Key, Size = stream.Length, Sha256 = Hashing.Sha256(stream) };
                }).ToList()
            };
            // The manifest is validated before any blob, manifest or catalog is written.
            manifest.Validate();

            var result = new PackResult { Manifest = manifest };
            if (existing.Count > 0)
            {
                // The previous manifest is read through ReadManifest, so it must still match the
                // hash recorded in the catalog.
                var previous = ReadManifest(existing[0]);
                result.PreviousVersion = previous.Version;
                // Removing the install prefix, which includes the version, makes the same file
                // under 1.1.0 and 1.2.0 produce one key. This expects every file path to begin
                // with that prefix.
                Func<PackageManifest, PackageFile, string> relative = (m, f) => f.Path.Substring(PackagePaths.InstallPrefix(m.Type, m.Id, m.Version).Length);
                var old = previous.Files.ToDictionary(f => relative(previous, f), f => f.Sha256, StringComparer.OrdinalIgnoreCase);
                foreach (var file in manifest.Files)
                {
                    var key = relative(manifest, file);
                    // A key missing from the old set counts as added, and a key with a different
                    // hash counts as changed. Each key seen is then removed from old, so only
                    // files the new version dropped are left.
                    if (!old.TryGetValue(key, out var hash)) result.Added.Add(file.Path);
                    else if (hash != file.Sha256) result.Changed.Add(file.Path);
                    old.Remove(key);
                }
                result.Removed.AddRange(previous.Files.Where(f => old.ContainsKey(relative(previous, f))).Select(f => f.Path));
                // A new version with identical content is refused, while a replace may republish
                // unchanged files.
                if (!replacing && result.Added.Count + result.Changed.Count + result.Removed.Count == 0)
                    throw new InvalidDataException("Nothing changed since " + previous.Version + ".");
            }
            else result.Added.AddRange(manifest.Files.Select(f => f.Path));

            // StoreBlob runs before the manifest is written, because it sets the packing fields on
            // each file that the serialized manifest must include.
            foreach (var file in manifest.Files)
                result.NewBlobBytes += StoreBlob(file, collected[file.Path]);

            var document = PackageJson.WriteBytes(manifest);
            // The manifest path depends only on id and normalized version, so a replace overwrites
            // the earlier manifest file.
            var manifestPath = "manifests/" + manifest.Id + "/" + manifest.Version + ".json";
            Write(manifestPath, document);
            // The old entry is dropped, so the catalog keeps one entry per id and version.
            if (replacing) catalog.Packages.RemoveAll(p => p.Id == manifest.Id && p.Version == manifest.Version);
            catalog.Packages.Add(new CatalogEntry
            {
                Id = manifest.Id,
                Type = manifest.Type,
                Version = manifest.Version,
                Channel = manifest.Channel,
                Title = manifest.Title,
                Description = manifest.Description,
                Author = manifest.Author,
                Requires = manifest.Requires,
                Permissions = manifest.Permissions,
                Manifest = manifestPath,
                ManifestSha256 = Hashing.Sha256(document),
                Size = manifest.Files.Sum(f => f.Size),
                DownloadSize = manifest.Files.Sum(f => f.DownloadSize)
            });
            Save(catalog);
            return result;
        }

        /// <summary>Adds or replaces a blocked id/version range. The reason should say why.</summary>
        public void Block(string id, string versions, string reason)
        {
            VersionRange.Parse(versions); // validate before writing
            var catalog = LoadCatalog();
            // Only ids that already have a published version can be blocked.
            if (!catalog.Packages.Any(p => p.Id == id))
                throw new InvalidDataException("Unknown package: " + id);
            // A block is replaced only when its range string is the same text, so ">=1.0" and
            // ">=1.0.0" remain separate blocks.
            catalog.Blocked.RemoveAll(b => b.Id == id && b.Versions == versions);
            catalog.Blocked.Add(new BlockedPackage { Id = id, Versions = versions, Reason = reason });
            Save(catalog);
        }

        /// <summary>
        /// Removes one version from the catalog. The only version of a package and its
        /// latest stable version cannot be removed; the stored blobs are left in place.
        /// </summary>
        public CatalogEntry Remove(string id, string version)
        {
            var parsed = SemanticVersion.Parse(version);
            version = parsed.ToString();
            var catalog = LoadCatalog();
            var versions = catalog.Packages.Where(p => p.Id == id)
                .OrderByDescending(p => SemanticVersion.Parse(p.Version)).ToList();
            // The normalized version is matched as a string against catalog entries, which Publish
            // also stores normalized.
            var entry = versions.FirstOrDefault(p => p.Version == version)
                ?? throw new InvalidDataException(id + " " + version + " is not published.");
            if (versions.Count == 1)
                throw new InvalidDataException(version + " is the only version of " + id + ".");
            var stable = versions.Where(p => p.Channel == "stable").ToList();
            // Both the newest stable version and the newest stable version without a block are
            // protected. Example: stable 2.0.0 is blocked, and 1.9.0 and 1.8.0 are not. Then 2.0.0
            // and 1.9.0 cannot be removed, and 1.8.0 can.
            if (entry == stable.FirstOrDefault() || entry == stable.FirstOrDefault(p => catalog.FindBlock(id, p.Version) == null))
                throw new InvalidDataException(version + " is the latest stable version of " + id + ".");
            catalog.Packages.Remove(entry);
            catalog.Blocked.RemoveAll(b => b.Id == id && NamesOnly(b.Versions, parsed));
            Save(catalog);
            return entry;
        }

        // A block written as "1.0.0" or "=1.0.0" names a single version; removing that
        // version retires the block, while a range such as "<=1.0.0" keeps blocking it.
        private static bool NamesOnly(string range, SemanticVersion version)
        {
            // A null range becomes empty text, which fails TryParse and keeps the block.
            var text = (range ?? "").Trim();
            if (text.StartsWith("=", StringComparison.Ordinal)) text = text.Substring(1);
            // Equals goes through CompareTo, so a block written as "1.0" also retires 1.0.0.
            return SemanticVersion.TryParse(text, out var only) && only.Equals(version);
        }

        /// <summary>Verifies the signed catalog, every manifest and every blob hash.</summary>
        public List<string> Verify()
        {
            var problems = new List<string>();
            // The dictionary is keyed by blob path, so a blob shared by several versions is
            // checked once, against the last manifest that listed it.
            var blobs = new Dictionary<string, PackageFile>();
            foreach (var entry in LoadCatalog().Packages)
            {
                // A failure in one entry is recorded, and the check moves on to the remaining
                // entries.
                try
                {
                    var manifest = ReadManifest(entry);
                    manifest.Validate();
                    foreach (var file in manifest.Files) blobs[file.BlobPath] = file;
                }
                catch (Exception error) { problems.Add(entry.Id + " " + entry.Version + ": " + error.Message); }
            }
            foreach (var blob in blobs)
            {
                try
                {
                    var path = PackagePaths.Resolve(_folder, blob.Key);
                    if (!File.Exists(path)) throw new IOException("missing");
                    // The size on disk is checked against the download size, meaning the stored
                    // form, before any unpacking.
                    if (new FileInfo(path).Length != blob.Value.DownloadSize) throw new IOException("wrong size");
                    // A gzip blob is decompressed while hashing, because the manifest hash covers
                    // the original file content.
                    using (var stream = File.OpenRead(path))
                    using (var payload = blob.Value.Packed == "gzip"
                        ? new GZipStream(stream, CompressionMode.Decompress) : (Stream)stream)
                        if (Hashing.Sha256(payload) != blob.Value.Sha256) throw new IOException("wrong hash");
                }
                catch (Exception error) { problems.Add(blob.Key + ": " + error.Message); }
            }
            // An empty list means every check passed.
            return problems;
        }

        private PackageManifest ReadManifest(CatalogEntry entry)
        {
            var bytes = File.ReadAllBytes(PackagePaths.Resolve(_folder, entry.Manifest));
            // A manifest is rejected unless its bytes hash to the value in the signed catalog.
            if (Hashing.Sha256(bytes) != entry.ManifestSha256)
                throw new InvalidDataException("Manifest hash does not match the catalog.");
            return PackageJson.Read<PackageManifest>(bytes);
        }

        private static SortedDictionary<string, string> Collect(PackDefinition definition, string sourceRoot, string version)
        {
            var result = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in definition.Files)
            {
                // The "{version}" placeholder is filled in on both the source and the target path.
                var from = PackagePaths.Resolve(sourceRoot, source.From.Replace("{version}", version));
                var to = source.To.Replace("{version}", version).TrimEnd('/');
                // A source may name one file, or a directory whose files are matched by the
                // pattern. A path that is neither throws.
                var files = File.Exists(from) ? new[] { from }
                    : Directory.Exists(from) ? Directory.GetFiles(from, source.Pattern,
                        source.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    : throw new FileNotFoundException("Source not found: " + from);
                foreach (var file in files)
                {
                    // A single file keeps only its name. A file from a directory keeps its path
                    // below that directory, with forward slashes: from "bin", the file
                    // "bin/x/a.dll" becomes "x/a.dll".
                    var relative = File.Exists(from) ? Path.GetFileName(file) : file.Substring(from.Length + 1).Replace('\\', '/');
                    // An empty target places files at the package root.
                    var target = to.Length == 0 ? relative : to + "/" + relative;
                    // The dictionary ignores case, so two sources whose targets differ only in
                    // case also conflict.
                    if (result.ContainsKey(target)) throw new InvalidDataException("Two sources write " + target);
                    result.Add(target, file);
                }
            }
            return result;
        }

        private long StoreBlob(PackageFile file, string source)
        {
            var plain = PackagePaths.Resolve(_folder, file.BlobPath);
            // A blob that is already stored adds no new bytes.
            if (File.Exists(plain)) return 0;
            file.Packed = "gzip";
            var target = PackagePaths.Resolve(_folder, file.BlobPath);
            if (File.Exists(target)) { file.PackedSize = new FileInfo(target).Length; return 0; }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Compression writes to a temporary file, so a partial blob never sits at the target
            // path.
            var temp = target + ".tmp";
            using (var input = File.OpenRead(source))
            using (var output = File.Create(temp))
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal)) input.CopyTo(gzip);
            var size = new FileInfo(temp).Length;
            // A compressed blob is kept only below 90% of the original size in integer arithmetic.
            // For 1,000 bytes it must be under 900.
            if (size < file.Size * 9 / 10)
            {
                File.Move(temp, target);
                file.PackedSize = size;
                return size;
            }
            // Otherwise the compressed copy is discarded and the file is stored as it is, with
            // Packed cleared. The returned value is the number of bytes written.
            File.Delete(temp);
            file.Packed = null;
            File.Copy(source, plain + ".tmp", true); File.Move(plain + ".tmp", plain);
            return file.Size;
        }

        private void Save(Catalog catalog)
        {
            // Every save raises the sequence number by one and stamps the time in UTC, written
            // with the invariant culture.
            catalog.Sequence++;
            catalog.GeneratedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            Write(SignedCatalog.FileName, SignedCatalog.Sign(catalog, _key));
        }

        private void Write(string relative, byte[] bytes)
        {
            var path = PackagePaths.Resolve(_folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path + ".tmp", bytes);
            // The full bytes go to a .tmp file first and are then swapped in over the existing
            // file, or moved in if none exists.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null); else File.Move(path + ".tmp", path);
        }
    }
}
