/*
 * Describes one file of a package and derives from it what a download costs and where the file's
 * blob is stored.
 */
using System.IO;
using Newtonsoft.Json;

namespace VeldaLin.Packages {
    // One file of a package, as its manifest describes it.
    public sealed class PackageFile
    {
        public string Path { get; set; }
        /// <summary>
        /// The file's size as installed. DownloadSize falls back to it when there is no compressed
        /// copy.
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// The digest also names the blob. BlobPath uses its first two characters as a directory,
        /// so a digest beginning "ab" sits under blobs/ab/, with .gz appended when packed.
        /// </summary>
        public string Sha256 { get; set; }

        /// <summary>
        /// Absent when the file travels as it is; "gzip" when it travels compressed, in which case
        /// its copy in the blob store has a .gz suffix.
        /// </summary>
        public string Packed { get; set; }

        /// <summary>
        /// The size of the compressed copy, where there is one.
        /// </summary>
        public long? PackedSize { get; set; }

        /// <summary>
        /// What a download costs: the compressed copy when there is one, the file when it travels raw.
        /// </summary>
        [JsonIgnore]
        public long DownloadSize => PackedSize ?? Size;

        /// <summary>
        /// The file's place in the blob store, keyed by its digest.
        /// </summary>
        [JsonIgnore]
        public string BlobPath => "blobs/" + Sha256.Substring(0, 2) + "/" + Sha256 + (Packed == "gzip" ? ".gz" : "");
    }
}
