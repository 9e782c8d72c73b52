/*
 * Reads the catalog sequence last recorded on disk, hands it to the downloader when fetching the
 * signed catalog, and records the fetched catalog's sequence. The file is written only when the
 * fetched sequence exceeds the recorded one.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VeldaLin.Packages
{
    /// <summary>
    /// The high-water mark of the signed catalog's sequence, passed to the downloader so that a signed older
    /// feed replayed by a mirror is not accepted.
    /// </summary>
    internal static class CatalogSequence
    {
        internal static async Task<SignedDocument> FetchAsync(string root, PackageDownloader downloader,
                                                              SigningKey[] trusted, CancellationToken cancel)
        {
            string path = Path.Combine(root, "Packages", "catalog.sequence");
            long seen = 0;
            // NumberStyles.None rejects signs and surrounding whitespace, so "42\n" fails to
            // parse. A failed parse leaves seen at 0, the same as a missing file.
            if (File.Exists(path)) long.TryParse(File.ReadAllText(path), NumberStyles.None,
                                                 CultureInfo.InvariantCulture, out seen);
            SignedDocument signed = await downloader.FetchSignedCatalogAsync(trusted, seen, cancel)
                                                    .ConfigureAwait(false);
            if (signed.Catalog.Sequence > seen)
            {
                // A failed write is ignored: the verified catalog is still returned, and the
                // recorded mark just stays lower.
                try
                {
                    // The Packages folder may not exist yet on a first fetch.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path,
                        signed.Catalog.Sequence.ToString(CultureInfo.InvariantCulture));
                }
                catch (IOException) { }
                catch (System.UnauthorizedAccessException) { }
            }
            return signed;
        }
    }
}
