using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace VeldaLin.Packages
{
    /// <summary>One installed file.</summary>
    public sealed class PackageFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }

        // Transfer encoding for this one blob, and the archive's exact size. Size and Sha256 always record
        // the real bytes; DownloadSize below accounts for the transfer size.
        public string Packed { get; set; }
        public long? PackedSize { get; set; }

        [JsonIgnore]
        public long DownloadSize { get { return PackedSize ?? Size; } }

        /// <summary>
        /// Where its bytes live in the blob store: the first two hex digits of the real content hash, then
        /// the full hash, with an extension naming the encoding so both encodings can coexist under it.
        /// </summary>
        [JsonIgnore]
        public string BlobPath
        {
            // Example: hash "ab12…" packed with gzip gives "blobs/ab/ab12….gz"; unpacked, the same
            // path without ".gz".
            get { return "blobs/" + Sha256.Substring(0, 2) + "/" + Sha256 + (Packed == "gzip" ? ".gz" : ""); }
        }
    }

    /// <summary>
    /// A signed description of one package version.
    /// </summary>
    public sealed class PackageManifest
    {
        public const int CurrentSchema = 1;

        public int Schema { get; set; } = CurrentSchema;
        public string Id { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public string Channel { get; set; } = "stable";
        public string Title { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public Dictionary<string, string> Requires { get; set; } = new Dictionary<string, string>();
        public List<string> Permissions { get; set; } = new List<string>();
        public PackageArtwork Artwork { get; set; }
        public PackageChangelog Changelog { get; set; }
        public List<PackageFile> Files { get; set; } = new List<PackageFile>();

        /// <summary>Structural checks plus the path rules for every file.</summary>
        public void Validate()
        {
            // Only the current schema is accepted; an older or newer one is rejected, not guessed
            // at.
            if (Schema != CurrentSchema)
                throw new InvalidDataException("Unsupported manifest schema " + Schema + ".");
            PackagePaths.CheckId(Id);
            SemanticVersion ignored;
            if (!SemanticVersion.TryParse(Version, out ignored))
                throw new InvalidDataException("Invalid version: " + Version);
            if (string.IsNullOrWhiteSpace(Title)) throw new InvalidDataException("Missing title.");
            if (string.IsNullOrWhiteSpace(Channel)) throw new InvalidDataException("Missing channel.");
            // An empty file list is rejected along with null collections, so every manifest
            // installs at least one file.
            if (Requires == null || Permissions == null || Files == null || Files.Count == 0)
                throw new InvalidDataException("Manifest has no files.");
            foreach (string range in Requires.Values)
            {
                // Range syntax errors surface as InvalidDataException, like every other manifest
                // fault.
                try { VersionRange.Parse(range); }
                catch (FormatException ex) { throw new InvalidDataException(ex.Message); }
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PackageFile file in Files)
            {
                if (file == null) throw new InvalidDataException("Null file entry.");
                PackagePaths.CheckPackageFile(Type, Id, Version, file.Path);
                // Duplicates are case-insensitive, since two paths differing only in case are the
                // same file on Windows.
                if (!seen.Add(file.Path))
                    throw new InvalidDataException("Duplicate path: " + file.Path);
                if (file.Size < 0 || !Hashing.IsSha256(file.Sha256))
                    throw new InvalidDataException("Invalid size or hash: " + file.Path);
                // Packing is all or nothing: gzip with a non-negative PackedSize, or neither
                // field.
                if (file.Packed != null && (file.Packed != "gzip" || file.PackedSize == null || file.PackedSize < 0))
                    throw new InvalidDataException("Invalid packing: " + file.Path);
                if (file.Packed == null && file.PackedSize != null)
                    throw new InvalidDataException("Invalid packing: " + file.Path);
            }
        }
    }
}
