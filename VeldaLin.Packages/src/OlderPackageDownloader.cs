/*
 * Fetches a signed catalog, package manifests and package blobs from an ordered list of mirrors,
 * moving to the next mirror when one fails. Catalogs and manifests are read whole through
 * ReadDocumentAsync under a size cap. They are accepted only after verification: signature and
 * sequence for the catalog, hash and identity for a manifest. DownloadAsync deduplicates files by
 * hash and downloads them in parallel into a staging folder where each file is named by its hash.
 * A file resumes from a .part file, is size-checked while streaming, and is moved into place only
 * once its hash matches. A shared Tracker sums progress across the parallel downloads, and every
 * network read is bounded by a stall timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace VeldaLin.Packages
{
    public sealed class PackageDownloader : IDisposable
    {
        /// <summary>
        /// Caps catalog and manifest bodies at 16 MiB. Blobs are bounded by their manifest size
        /// instead.
        /// </summary>
        const long MaximumDocumentBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Each file tries every mirror up to this many times, for example up to 6 attempts with 3
        /// mirrors.
        /// </summary>
        const int Rounds = 2;

        readonly HttpClient _http;
        readonly Uri[] _mirrors;
        readonly TimeSpan _stallTimeout;

        public PackageDownloader(IEnumerable<Uri> mirrors, HttpMessageHandler handler = null, TimeSpan? stallTimeout = null)
        {
            // Adds a trailing slash so relative paths resolve beneath the mirror's path. Without
            // it, Uri resolution would replace the last path segment.
            _mirrors = mirrors.Select(m => m.AbsoluteUri.EndsWith("/") ? m : new Uri(m.AbsoluteUri + "/")).ToArray();
            if (_mirrors.Length == 0) throw new ArgumentException("No mirror.", nameof(mirrors));
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            _http.Timeout = TimeSpan.FromSeconds(30);
            // ReadAsync applies this deadline to each body read, separately from the client's
            // request timeout.
            _stallTimeout = stallTimeout ?? TimeSpan.FromSeconds(30);
        }

        public async Task<Catalog> FetchCatalogAsync(SigningKey[] trusted, long lastSequence = 0, CancellationToken cancel = default(CancellationToken))
        {
            return (await FetchSignedCatalogAsync(trusted, lastSequence, cancel).ConfigureAwait(false)).Catalog;
        }

        internal async Task<SignedDocument> FetchSignedCatalogAsync(SigningKey[] trusted, long lastSequence, CancellationToken cancel)
        {
            var errors = new List<string>();
            foreach (var mirror in _mirrors)
            {
                // Errors are collected and the next mirror is tried only while the caller has not
                // cancelled; once cancelled, the exception propagates.
                try
                {
                    // A fresh random query value makes every request URI unique, so caches keyed
                    // on the URI cannot answer it.
                    var uri = new Uri(mirror, "catalog.signed.json?check=" + Guid.NewGuid().ToString("N"));
                    byte[] bytes = await ReadDocumentAsync(uri, cancel).ConfigureAwait(false);
                    var catalog = SignedCatalog.Verify(bytes, trusted);
                    // Refuses a catalog older than one already seen. An equal sequence is
                    // accepted.
                    if (catalog.Sequence < lastSequence)
                        throw new InvalidDataException("Catalog " + catalog.Sequence + " is older than " + lastSequence + ".");
                    return new SignedDocument { Catalog = catalog, Bytes = bytes };
                }
                catch (Exception ex) when (!cancel.IsCancellationRequested) { errors.Add(mirror.Host + ": " + ex.Message); }
            }
            throw new IOException("No mirror returned a valid catalog. " + string.Join("; ", errors));
        }

        public async Task<PackageManifest> FetchManifestAsync(CatalogEntry entry, CancellationToken cancel = default(CancellationToken))
        {
            byte[] bytes = await FetchManifestBytesAsync(entry, cancel).ConfigureAwait(false);
            return ReadManifest(entry, bytes);
        }

        internal static PackageManifest ReadManifest(CatalogEntry entry, byte[] bytes)
        {
            // The raw bytes are hashed before parsing, so content that is not the expected
            // manifest is never deserialized.
            if (Hashing.Sha256(bytes) != entry.ManifestSha256) throw new InvalidDataException("Manifest hash does not match.");
            var manifest = PackageJson.Read<PackageManifest>(bytes);
            manifest.Validate();
            if (manifest.Id != entry.Id || manifest.Version != entry.Version || manifest.Type != entry.Type)
                throw new InvalidDataException("Manifest does not describe the catalog entry.");
            return manifest;
        }

        internal async Task<byte[]> FetchManifestBytesAsync(CatalogEntry entry, CancellationToken cancel)
        {
            PackagePaths.CheckRelative(entry.Manifest);
            var errors = new List<string>();
            foreach (var mirror in _mirrors)
            {
                try
                {
                    byte[] bytes = await ReadDocumentAsync(new Uri(mirror, entry.Manifest), cancel).ConfigureAwait(false);
                    // Full validation runs here so that a bad manifest from one mirror moves on to
                    // the next mirror. FetchManifestAsync parses the bytes again.
                    ReadManifest(entry, bytes);
                    return bytes;
                }
                catch (Exception ex) when (!cancel.IsCancellationRequested) { errors.Add(mirror.Host + ": " + ex.Message); }
            }
            throw new IOException("Cannot read the manifest of " + entry.Id + ". " + string.Join("; ", errors));
        }

        public async Task DownloadAsync(IReadOnlyCollection<PackageFile> files, string stagingFolder, IProgress<DownloadProgress> progress = null, int parallel = 4, CancellationToken cancel = default(CancellationToken))
        {
            Directory.CreateDirectory(stagingFolder);
            // Files with the same hash share one staged path and are downloaded once. The first
            // file of each group supplies the size, packing and blob path.
            var distinct = files.GroupBy(f => f.Sha256).Select(g => g.First()).ToList();
            var state = new Tracker(distinct, progress);
            // Limits concurrent downloads; a parallel value of zero or less becomes 1.
            using (var slots = new SemaphoreSlim(Math.Max(1, parallel)))
            {
                // Every file task starts; the first failure does not stop the others, and WhenAll
                // throws only after all finish. FileDone is called only for files that succeed.
                await Task.WhenAll(distinct.Select(async file =>
                {
                    await slots.WaitAsync(cancel).ConfigureAwait(false);
                    try { await DownloadFileAsync(file, stagingFolder, state, cancel).ConfigureAwait(false); state.FileDone(); }
                    finally { slots.Release(); }
                })).ConfigureAwait(false);
            }
        }

        public static string StagedPath(string stagingFolder, PackageFile file)
        {
            return Path.Combine(stagingFolder, file.Sha256);
        }

        async Task DownloadFileAsync(PackageFile file, string folder, Tracker tracker, CancellationToken cancel)
        {
            string ready = StagedPath(folder, file);
            // A staged file that already hashes correctly counts its download size as received but
            // not transferred, and no request is made.
            if (Hashing.FileSha256(ready) == file.Sha256)
            {
                tracker.Add(file.DownloadSize, false);
                return;
            }
            // Gzip and raw parts get different names, so a part of one form is never resumed as
            // the other.
            string part = ready + (file.Packed == "gzip" ? ".gz.part" : ".part");
            var errors = new List<string>();
            // Bytes a part file already holds count as received but were not transferred now.
            long counted = File.Exists(part) ? new FileInfo(part).Length : 0;
            tracker.Add(counted, false);
            // count receives the cumulative part length and adds only the change. For example,
            // with counted at 300, a total of 500 adds 200. A restart from zero adds -300, which
            // lowers received but never transferred.
            Action<long> count = total => { tracker.Add(total - counted, true); counted = total; };
            for (int round = 0; round < Rounds; round++)
            {
                foreach (var mirror in _mirrors)
                {
                    cancel.ThrowIfCancellationRequested();
                    // An InvalidDataException (wrong size, range or hash) deletes the part so the
                    // next attempt starts clean. Other errors keep it so the next attempt resumes.
                    try
                    {
                        await FetchBlobAsync(new Uri(mirror, file.BlobPath), part, file.DownloadSize, count, cancel).ConfigureAwait(false);
                        Unpack(file, part, ready);
                        return;
                    }
                    catch (InvalidDataException ex) { File.Delete(part); errors.Add(mirror.Host + ": " + ex.Message); }
                    catch (Exception ex) when (!cancel.IsCancellationRequested) { errors.Add(mirror.Host + ": " + ex.Message); }
                }
            }
            // If cancellation came during the last attempt, it surfaces instead of the collected
            // errors.
            cancel.ThrowIfCancellationRequested();
            // Distinct collapses the same message repeated across rounds.
            throw new IOException(file.Path + ": " + string.Join("; ", errors.Distinct()));
        }

        async Task FetchBlobAsync(Uri uri, string part, long size, Action<long> count, CancellationToken cancel)
        {
            long resume = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part longer than the expected size cannot be a prefix of the blob and is
            // discarded.
            if (resume > size) { File.Delete(part); resume = 0; }
            count(resume);
            // A part that is already complete skips the request and goes straight to Unpack. A
            // zero size always makes a request.
            if (resume == size && size > 0) return;
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // Asks for the bytes from the resume offset to the end.
                if (resume > 0) request.Headers.Range = new RangeHeaderValue(resume, null);
                using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    // Appending is allowed only for a 206 whose Content-Range starts exactly at
                    // the resume offset, for example 4096 when 4096 bytes are on disk.
                    bool partial = resume > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent
                        && response.Content.Headers.ContentRange != null
                        && response.Content.Headers.ContentRange.From == resume;
                    if (resume > 0 && !partial)
                    {
                        // The mirror ignored the range and is sending the whole blob.
                        if (response.StatusCode == System.Net.HttpStatusCode.PartialContent) throw new InvalidDataException("Unexpected range.");
                        resume = 0;
                    }
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = new FileStream(part, partial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[80 * 1024];
                        long received = resume;
                        int read;
                        while ((read = await ReadAsync(source, buffer, cancel).ConfigureAwait(false)) > 0)
                        {
                            // A mirror serving something that is not blob-sized must not fill the disk.
                            if (received + read > size) throw new InvalidDataException("Download is larger than the manifest says.");
                            await target.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                            received += read;
                            count(received);
                        }
                    }
                }
            }
            // A short stream raises IOException, which keeps the part so the next attempt can
            // resume.
            if (new FileInfo(part).Length != size) throw new IOException("Connection closed early.");
        }

        static void Unpack(PackageFile file, string part, string ready)
        {
            // A stale staged file is removed first so that the Move calls below can succeed.
            if (File.Exists(ready)) File.Delete(ready);
            if (file.Packed == null)
            {
                // Unpacked files are verified on the part itself and then renamed into place.
                if (Hashing.FileSha256(part) != file.Sha256) throw new InvalidDataException("Hash does not match.");
                File.Move(part, ready);
                return;
            }
            // Decompresses into a temporary file so the staged name appears only after
            // verification.
            string temp = ready + ".unpack";
            using (var input = File.OpenRead(part))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = File.Create(temp))
            {
                var buffer = new byte[80 * 1024];
                long written = 0;
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    written += read;
                    // Stops a gzip stream that expands past the expected size. With Size 1000, a
                    // total of 1024 throws.
                    if (written > file.Size) throw new InvalidDataException("Unpacked file is larger than the manifest says.");
                    output.Write(buffer, 0, read);
                }
            }
            // Both the exact length and the hash must match.
            if (new FileInfo(temp).Length != file.Size || Hashing.FileSha256(temp) != file.Sha256)
            {
                File.Delete(temp);
                throw new InvalidDataException("Hash does not match.");
            }
            File.Move(temp, ready);
            // The part is removed only after success. On a hash failure, the caller's
            // InvalidDataException handler deletes it.
            File.Delete(part);
        }

        async Task<byte[]> ReadDocumentAsync(Uri uri, CancellationToken cancel)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // Asks intermediate caches to revalidate, so a stale catalog or manifest is not
                // served.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var memory = new MemoryStream())
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await ReadAsync(source, buffer, cancel).ConfigureAwait(false)) > 0)
                        {
                            // Checked before writing, so the buffer never grows past the cap.
                            if (memory.Length + read > MaximumDocumentBytes) throw new InvalidDataException("Document is too large.");
                            memory.Write(buffer, 0, read);
                        }
                        return memory.ToArray();
                    }
                }
            }
        }

        // Bounds *stalls*: a stream blocked past the deadline is disposed, and the blocked
        // read then fails.
        async Task<int> ReadAsync(Stream stream, byte[] buffer, CancellationToken cancel)
        {
            // A new deadline per read means the timeout measures one blocked read, not the whole
            // transfer. The linked source also fires on the caller's cancellation.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                deadline.CancelAfter(_stallTimeout);
                // Disposing the stream unblocks a read that does not observe the token.
                using (deadline.Token.Register(() => stream.Dispose()))
                {
                    try { return await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false); }
                    catch (Exception ex) when (deadline.IsCancellationRequested)
                    {
                        // Caller cancellation is rethrown as OperationCanceledException. A stall
                        // becomes an IOException, which lets the mirror loop try elsewhere.
                        cancel.ThrowIfCancellationRequested();
                        throw new IOException("The download stalled.", ex);
                    }
                }
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        /// <summary>
        /// One instance is shared by all parallel file downloads. The lock guards the counters and
        /// makes progress reports arrive one at a time.
        /// </summary>
        sealed class Tracker
        {
            readonly IProgress<DownloadProgress> _progress;
            readonly long _total;
            readonly int _files;
            long _received;
            long _transferred;
            int _done;
            readonly object _gate = new object();
            readonly Stopwatch _watch = Stopwatch.StartNew();

            internal Tracker(IList<PackageFile> files, IProgress<DownloadProgress> progress)
            {
                _progress = progress;
                // The total is the sum of download sizes of the deduplicated files, matching what
                // DownloadFileAsync adds.
                _total = files.Sum(f => f.DownloadSize);
                _files = files.Count;
            }

            // Resumed and cached parts add rather than replace.
            internal void Add(long bytes, bool transferred)
            {
                lock (_gate)
                {
                    _received += bytes;
                    if (transferred && bytes > 0) _transferred += bytes;
                    Report();
                }
            }

            internal void FileDone()
            {
                lock (_gate) { _done++; Report(); }
            }

            /// <summary>
            /// The rate is bytes actually transferred since the tracker was created, with elapsed
            /// time floored at 0.001 s to avoid dividing by zero. For example, 5,000,000 bytes in 2
            /// s gives 2,500,000.
            /// </summary>
            void Report()
            {
                if (_progress == null) return;
                _progress.Report(new DownloadProgress
                {
                    Received = _received, Total = _total, FilesDone = _done, FilesTotal = _files,
                    BytesPerSecond = _transferred / Math.Max(0.001, _watch.Elapsed.TotalSeconds)
                });
            }
        }
    }
}
